/*
 * Finds a desktop executable from the Windows uninstall entries or from a path saved per user, and
 * picks the bridge folder: the package's LocalState when a package route is found, else a folder
 * under local application data. It also shows CorelDRAW state, either as two status texts with the
 * selection count or as a modal dialog of area and perimeter totals. Registry and Corel errors are
 * caught in each method, so callers get null, "?" or a shown message instead of an exception.
 */
using Corel.Interop.VGCore;
using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using Path = System.IO.Path;
using File = System.IO.File;

namespace SyriRen
{
  public sealed partial class ValreVoBridgeHost : UserControl
  {
    /// <summary>
    /// Tries HKCU before HKLM and the 64-bit view before the 32-bit one, and returns the first
    /// existing file found. An entry counts only if its DisplayName contains ToolbarName or "SIGN
    /// SYSTEM", ignoring case. Returns null when no entry yields a file.
    /// </summary>
    private static string FindDesktopFromUninstallRegistry()
    {
      var hives = new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine };
      var views = new[] { RegistryView.Registry64, RegistryView.Registry32 };
      foreach (var hive in hives)
      {
        foreach (var view in views)
        {
          // Any registry failure drops only the current hive and view pair, and the loops move on
          // to the next pair.
          try
          {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
            using (RegistryKey uninstall = baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
            {
              if (uninstall == null) continue;
              foreach (string subName in uninstall.GetSubKeyNames())
              {
                using (RegistryKey app = uninstall.OpenSubKey(subName))
                {
                  string displayName = app == null ? null : app.GetValue("DisplayName") as string;
                  if (string.IsNullOrWhiteSpace(displayName) || (displayName.IndexOf(ToolbarName, StringComparison.OrdinalIgnoreCase) < 0 && displayName.IndexOf("SIGN SYSTEM", StringComparison.OrdinalIgnoreCase) < 0)) continue;
                  string installLocation = app.GetValue("InstallLocation") as string;
                  if (!string.IsNullOrWhiteSpace(installLocation))
                  {
                    // InstallLocation may be quoted; ValreVo.exe is checked before
                    // sign-system-desktop.exe in that folder.
                    string dir = installLocation.Trim('"');
                    string candidate = Path.Combine(dir, "ValreVo.exe");
                    if (File.Exists(candidate)) return candidate;
                    candidate = Path.Combine(dir, "sign-system-desktop.exe");
                    if (File.Exists(candidate)) return candidate;
                  }

                  string displayIcon = app.GetValue("DisplayIcon") as string;
                  if (!string.IsNullOrWhiteSpace(displayIcon))
                  {
                    // DisplayIcon may end with an icon index, so C:\x\ValreVo.exe,0 becomes
                    // C:\x\ValreVo.exe; comma > 0 leaves a leading comma uncut.
                    string icon = displayIcon.Trim().Trim('"');
                    int comma = icon.IndexOf(',');
                    if (comma > 0) icon = icon.Substring(0, comma);
                    // The icon path is returned only when its file name is one of the two
                    // executable names, so icons pointing at other files are ignored.
                    if (File.Exists(icon) && (Path.GetFileName(icon).Equals("ValreVo.exe", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(icon).Equals("sign-system-desktop.exe", StringComparison.OrdinalIgnoreCase))) return icon;
                  }
                }
              }
            }
          }
          catch {}
        }
      }
      return null;
    }


    /// <summary>
    /// CreateSubKey opens or creates the key, so the first save also makes it; LoadDesktopExe reads
    /// this value first.
    /// </summary>
    private static void SaveDesktopExe(string path)
    {
      using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\ValreVo\CorelConnector"))
      {
        key.SetValue("DesktopExe", path);
      }
    }

    /// <summary>
    /// A non-blank value under the ValreVo key wins; otherwise the SIGN SYSTEM key's value is
    /// returned unchecked, so it may be empty. Any exception gives null.
    /// </summary>
    private static string LoadDesktopExe()
    {
      try
      {
        using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\ValreVo\CorelConnector"))
        {
          string path = key == null ? null : key.GetValue("DesktopExe") as string;
          if (!String.IsNullOrWhiteSpace(path)) return path;
        }

        using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\SIGN SYSTEM\CorelConnector"))
        {
          return key == null ? null : key.GetValue("DesktopExe") as string;
        }
      }
      catch
      {
        return null;
      }
    }


    private static string BridgeDir()
    {
      string packageRoute = PackageRoute();
      if (packageRoute != null)
      {
        // The part before the first '!' is taken as the package family name, e.g. "Fam_abc!App"
        // gives "Fam_abc"; a route without '!' would make Substring throw.
        string packageFamilyName = packageRoute.Substring(0, packageRoute.IndexOf('!'));
        Guid localAppData = new Guid("F1B32785-6FBA-4FCF-9D55-7B8E7F157091");
        IntPtr pathPtr;
        int hr = SHGetKnownFolderPath(ref localAppData, 0x00010000u, IntPtr.Zero, out pathPtr);
        try
        {
          Marshal.ThrowExceptionForHR(hr);
          string localAppDataPath = Marshal.PtrToStringUni(pathPtr);
          return Path.Combine(localAppDataPath, "Packages", packageFamilyName, "LocalState", "CorelBridge");
        }
        finally
        {
          // The buffer is freed even when hr is a failure and ThrowExceptionForHR throws.
          Marshal.FreeCoTaskMem(pathPtr);
        }
      }
      return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SIGN SYSTEM", "CorelBridge");
    }

    /// <summary>
    /// With no active document the count is reported as 0 without touching the selection range. Any
    /// exception turns the status into "Corel: ERROR" and puts its message in the selection text.
    /// </summary>
    private void RefreshSelection()
    {
      try
      {
        ReloadLanguage(false);
        Document doc = corelApp.ActiveDocument;
        if (doc == null)
        {
          statusText.Text = Tr("Corel: підключено / немає документа", "Corel: connected / no document");
          selectionText.Text = Tr("Виділено: 0", "Selected: 0");
          return;
        }

        int count = corelApp.ActiveSelectionRange.Count;
        statusText.Text = "Corel: OK / " + SafeCorelVersion();
        selectionText.Text = Tr("Виділено: ", "Selected: ") + count.ToString(CultureInfo.InvariantCulture);
      }
      catch (Exception ex)
      {
        statusText.Text = "Corel: ERROR";
        selectionText.Text = ex.Message;
      }
    }

    private string SafeCorelVersion()
    {
      // A failed version read shows "?" so it cannot turn a good refresh into the error state.
      try { return corelApp.Version; } catch { return "?"; }
    }

    /// <summary>
    /// Area is shown in mm² and, divided by 1,000,000, in m², so 2,500,000 mm² shows as 2.500000
    /// m². Perimeter is divided by 1000 for metres. The count uses invariant culture and the
    /// decimals use the current culture. A failure in the calculation or the window shows a warning
    /// box instead.
    /// </summary>
    private void ShowQuickInfo()
    {
      try
      {
        ReloadLanguage(false);
        QuickMetrics metrics = CalculateSelection();
        Window w = new Window {
          Title = Tr("ValreVo — Швидкий розрахунок", "ValreVo — Quick Info"),
          Width = 450,
          Height = 360,
          WindowStartupLocation = WindowStartupLocation.CenterScreen,
          ResizeMode = ResizeMode.NoResize
        };
        StackPanel panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(new TextBlock { Text = Tr("ШВИДКИЙ РОЗРАХУНОК", "QUICK CALCULATION"), FontSize = 19, FontWeight = FontWeights.Bold, Margin = new Thickness(0,0,0,16) });
        panel.Children.Add(Line(Tr("Виділено:", "Selected:"), metrics.Selected.ToString(CultureInfo.InvariantCulture)));
        panel.Children.Add(Line(Tr("Чиста площа:", "Net area:"), metrics.AreaMM2.ToString("0.00", CultureInfo.CurrentCulture) + " мм²"));
        panel.Children.Add(Line("", (metrics.AreaMM2 / 1000000.0).ToString("0.000000", CultureInfo.CurrentCulture) + " м²"));
        panel.Children.Add(new Separator { Margin = new Thickness(0,9,0,9) });
        panel.Children.Add(Line(Tr("Периметри:", "Perimeters:"), metrics.PerimeterMM.ToString("0.00", CultureInfo.CurrentCulture) + " мм"));
        panel.Children.Add(Line("", (metrics.PerimeterMM / 1000.0).ToString("0.000", CultureInfo.CurrentCulture) + " м"));
        w.Content = panel;
        // ShowDialog blocks until the user closes the window.
        w.ShowDialog();
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex.Message, Tr("ValreVo — Швидкий розрахунок", "ValreVo — Quick Info"), MessageBoxButton.OK, MessageBoxImage.Warning);
      }
    }
  }
}
