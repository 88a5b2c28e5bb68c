/*
 * Holds the data shapes, small conversion and formatting helpers, and the Ukrainian/English
 * caption switching for a WPF control that reads shapes and documents through dynamic calls. The
 * UI language lives in a text file under local application data. ReloadLanguage compares that
 * file's write time with the stored stamp and only reapplies captions when the time changed or a
 * reload is forced. ApplyUiLanguage writes the chosen strings into whichever controls exist, then
 * updates the toolbar.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace SyriRen
{
    public sealed partial class ValreVoBridgeHost : UserControl
    {
        private static readonly object ProcessToolbarSync = new object();
        private static readonly Lazy<string> InstalledDesktopRoute = new Lazy<string>(ReadDesktopRoute);
        private sealed class CapturedItem {
            public string Id;
            public object OriginalShape;
        }

        private sealed class CapturedSession {
            public string SessionId;
            public string DocumentName;
            public object SourceDocument;
            public List<CapturedItem> Items;
            public DateTime CreatedUtc;
        }

        private sealed class CapturedRequest {
            public Dictionary<string,object> Request;
            public CapturedSession Session;
        }


        /// <summary>
        /// Zero is a valid count, so a field that starts at -1 and still reads -1 shows that its
        /// count was never recorded.
        /// </summary>
        private sealed class UnlockDiagnostic {
            public int TopLevelCount = 0;
            public int TopLevelLockedBefore = -1;
            public int RecursiveCount = 0;
            public int LockedBefore = -1;
            public int TreeVisited = 0;
            public int TreeLockedBefore = 0;
            public int TreeLockedAfter = 0;
            public int TreeSetErrors = 0;
            public int TreeChildErrors = 0;
            public int OuterUngroupTried = 0;
            public int OuterUngroupOk = 0;
            public int SvgHelpersRemoved = 0;
            public int HairlineApplied = 0;
            public int LockedAfterRangeUnlock = -1;
            public int LockedFinal = -1;
            public string OuterUngroupError = "";
            public string FindAllError = "";
            public string RangeUnlockError = "";
            public string TopUnlockError = "";
            public string OuterError = "";
        }

        private sealed class TransferImportResult {
            public string DocumentName;
            public int ImportedCount;
            public UnlockDiagnostic Unlock;
        }

        private sealed class QuickMetrics {
            public int Selected;
            public int Counted;
            public int Skipped;
            public double AreaMM2;
            public double PerimeterMM;
        }

        /// <summary>
        /// Any failure of the dynamic lookup, such as a missing member or a failed call, gives
        /// false rather than an exception.
        /// </summary>
        private static bool HasCurve(object shape) { try { dynamic s=shape; return s.Curve != null; } catch { return false; } }

        private static double ToDouble(object v) { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Magnitudes below 1e-10 become 0 so float noise and negative zero print as "0". Up to ten
        /// decimals are kept with an invariant dot and no trailing zeros, e.g. 12.5000 gives
        /// "12.5".
        /// </summary>
        private static string FormatNumber(double v) { if (Math.Abs(v)<0.0000000001) v=0; return v.ToString("0.##########", CultureInfo.InvariantCulture); }
        /// <summary>
        /// The ampersand is replaced first; otherwise the entities added by the later replacements
        /// would be escaped a second time. Null becomes an empty string.
        /// </summary>
        private static string EscapeXml(string s) { return (s ?? "").Replace("&","&amp;").Replace("\"","&quot;").Replace("<","&lt;").Replace(">","&gt;"); }
        /// <summary>
        /// Builds one label/value row: a fixed 150-unit label column and a star column taking the
        /// rest, with the value right-aligned.
        /// </summary>
        private static Grid Line(string label, string value) {
            Grid g=new Grid(); g.Margin=new Thickness(0,3,0,3);
            g.ColumnDefinitions.Add(new ColumnDefinition(){Width=new GridLength(150)});
            g.ColumnDefinitions.Add(new ColumnDefinition(){Width=new GridLength(1, GridUnitType.Star)});
            TextBlock l=new TextBlock(){Text=label};
            TextBlock r=new TextBlock(){Text=value,FontSize=16,FontWeight=FontWeights.SemiBold,TextAlignment=TextAlignment.Right};
            Grid.SetColumn(r,1); g.Children.Add(l); g.Children.Add(r);
            return g;
        }

        /// <summary>
        /// Only "en", in any letter case, selects the second argument; every other value falls back
        /// to the first.
        /// </summary>
        private string Tr(string uk, string en)
        {
            return String.Equals(uiLanguage, "en", StringComparison.OrdinalIgnoreCase) ? en : uk;
        }

        private static string LanguagePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ToolbarName, "ui_language.txt");
        }

        private void ReloadLanguage(bool force)
        {
            try
            {
                string path=LanguagePath();
                // A missing file yields DateTime.MinValue. After the first check, later unforced
                // checks with no file return early.
                DateTime stamp=File.Exists(path)?File.GetLastWriteTimeUtc(path):DateTime.MinValue;
                if(!force && stamp==languageFileStamp) return;
                languageFileStamp=stamp;
                // With no file the default is "uk", and any content other than "en" is normalised
                // to "uk".
                string value=File.Exists(path)?File.ReadAllText(path, Encoding.UTF8).Trim():"uk";
                uiLanguage=String.Equals(value,"en",StringComparison.OrdinalIgnoreCase)?"en":"uk";
                ApplyUiLanguage();
            }
            catch { uiLanguage="uk"; ApplyUiLanguage(); }
        }

        private void ApplyUiLanguage()
        {
            // Each control is null-checked, so this can run before the controls are built.
            if(titleText!=null) titleText.Text="VALREVO";
            if(subtitleText!=null) subtitleText.Text=BridgeCaption()+" · Desktop UI";
            if(sendButton!=null) sendButton.Content=Tr("ДОДАТИ ВИДІЛЕНЕ В VALREVO","ADD SELECTION TO VALREVO");
            if(quickButton!=null) quickButton.Content=Tr("ПЛОЩА + ПЕРИМЕТР","AREA + PERIMETER");
            if(refreshButton!=null) refreshButton.Content=Tr("ОНОВИТИ","REFRESH");
            if(helpText!=null) helpText.Text=Tr("Кожне натискання додає окремий batch у SOURCES Desktop. Готовий результат надсилається в ACTIVE або NEW Corel-документ. Source-файли не змінюються.","Each click adds a separate batch to Desktop SOURCES. The finished result is sent to an ACTIVE or NEW Corel document. Source files are not modified.");
            UpdateToolbarLanguage();
        }

        /// <summary>
        /// Name is tried first, then FullFileName, each in its own try so that a failing property
        /// does not skip the other. Path.GetFileName strips any folder part.
        /// </summary>
        private static string SafeDocumentName(dynamic doc) {
            try { string n=Convert.ToString(doc.Name,CultureInfo.InvariantCulture); if(!String.IsNullOrWhiteSpace(n)) return Path.GetFileName(n); } catch {}
            try { string p=Convert.ToString(doc.FullFileName,CultureInfo.InvariantCulture); if(!String.IsNullOrWhiteSpace(p)) return Path.GetFileName(p); } catch {}
            return "CorelDocument";
        }

        /// <summary>
        /// Raising MaxJsonLength keeps large payloads from exceeding the serializer's default
        /// length limit.
        /// </summary>
        private static string SerializeJson(object value) { JavaScriptSerializer js=new JavaScriptSerializer(){MaxJsonLength=int.MaxValue}; return js.Serialize(value); }

        private void OnHostLoaded(object sender, RoutedEventArgs e)
        {
            // The forced reload runs first, so captions reflect the saved language before the
            // selection refresh, the bridge timer and the toolbar setup.
            ReloadLanguage(true); RefreshSelection(); StartBridgeTimer(); EnsureToolbar();
        }
    }
}
