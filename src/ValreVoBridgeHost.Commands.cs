/*
 * Runs the connector's toolbar commands inside the host application: it relabels the toolbar for
 * the current language, decides when each command is enabled, and carries out the command. Command
 * ids are matched case-insensitively against CmdOpen, CmdAdd, CmdArea, CmdPerimeter and CmdCount.
 * Area, perimeter and count show figures for the current selection in a message box. ADD captures
 * the selection as a request, passes it through a debounce guard shared across processes,
 * publishes it as JSON and then brings up the desktop app.
 */
using System;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Corel.Interop.VGCore;
using System.Web.Script.Serialization;

namespace SyriRen
{
    public sealed partial class ValreVoBridgeHost : UserControl
    {
        /// <summary>
        /// Walks the toolbar's controls by 1-based index and returns the first one whose Tag
        /// matches commandId, ignoring case. Returns null when there is no toolbar, no match, or
        /// any COM call throws.
        /// </summary>
        private object FindToolbarControl(string commandId)
        {
            try
            {
                dynamic toolbar = FindToolbarBar();
                if (toolbar == null) return null;
                dynamic controls = toolbar.Controls;
                int count = Convert.ToInt32(controls.Count);
                for (int i = 1; i <= count; i++)
                {
                    object item = controls.Item(i);
                    string tag = "";
                    // A control whose Tag cannot be read is compared as an empty tag, so the scan
                    // carries on to the next control.
                    try { tag = Convert.ToString(((dynamic)item).Tag, CultureInfo.InvariantCulture); } catch { }
                    if (string.Equals(tag, commandId, StringComparison.OrdinalIgnoreCase)) return item;
                }
            }
            catch { }
            return null;
        }

        private void UpdateToolbarLanguage()
        {
            // Before the toolbar is initialized there are no controls to relabel.
            if (!toolbarInitialized) return;
            SetToolbarCaption(CmdOpen, BridgeCaption(), BridgeTooltip());
            SetToolbarCaption(CmdAdd, Tr("ДОДАТИ", "ADD"), Tr("Додати виділене в ValreVo", "Add selection to ValreVo"));
            SetToolbarCaption(CmdArea, Tr("ПЛОЩА", "AREA"), Tr("Чиста площа виділення", "Net area of selection"));
            SetToolbarCaption(CmdPerimeter, Tr("ПЕРИМЕТР", "PERIMETER"), Tr("Сумарний периметр виділення", "Total perimeter of selection"));
            SetToolbarCaption(CmdCount, Tr("КІЛЬКІСТЬ", "COUNT"), Tr("Кількість виділених об'єктів", "Selected object count"));
        }

        private void SetToolbarCaption(string commandId, string caption, string tooltip)
        {
            dynamic control = FindToolbarControl(commandId);
            if (control == null) return;
            // Each property is set in its own try, so a property that one control lacks does not
            // stop the others from being set.
            try { control.Caption = caption; } catch { }
            try { control.ToolTipText = tooltip; } catch { }
            try { control.DescriptionText = tooltip; } catch { }
        }

        private void CorelApp_OnPluginCommand(string commandId)
        {
            try
            {
                // The language is reloaded first so that message titles follow the current
                // language choice.
                ReloadLanguage(false);
                if (string.Equals(commandId, CmdOpen, StringComparison.OrdinalIgnoreCase)) { LaunchOrFocusDesktop(); return; }
                if (string.Equals(commandId, CmdAdd, StringComparison.OrdinalIgnoreCase)) { SendSelectionToDesktop(); return; }
                if (string.Equals(commandId, CmdArea, StringComparison.OrdinalIgnoreCase))
                {
                    var metrics = CalculateSelection();
                    // Square millimetres become square metres by dividing by 1,000,000. For
                    // example, 2,500,000 mm² also shows as 2.500000 m².
                    MessageBox.Show(metrics.AreaMM2.ToString("0.00", CultureInfo.CurrentCulture) + " мм²\n" + (metrics.AreaMM2 / 1000000.0).ToString("0.000000", CultureInfo.CurrentCulture) + " м²", "ValreVo — " + Tr("Площа", "Area"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                if (string.Equals(commandId, CmdPerimeter, StringComparison.OrdinalIgnoreCase))
                {
                    var metrics = CalculateSelection();
                    // Millimetres become metres by dividing by 1000 and rounding to three
                    // decimals, so 1234.5 mm also shows as 1.235 m.
                    MessageBox.Show(metrics.PerimeterMM.ToString("0.00", CultureInfo.CurrentCulture) + " мм\n" + (metrics.PerimeterMM / 1000.0).ToString("0.000", CultureInfo.CurrentCulture) + " м", "ValreVo — " + Tr("Периметр", "Perimeter"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                if (string.Equals(commandId, CmdCount, StringComparison.OrdinalIgnoreCase))
                {
                    int count = 0;
                    // If the selection cannot be read, the count shown is 0.
                    try { count = corelApp.ActiveSelectionRange.Count; } catch { }
                    MessageBox.Show(count.ToString(CultureInfo.InvariantCulture), "ValreVo — " + Tr("Кількість", "Count"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
            }
            catch (Exception ex)
            {
                // Any failure inside a command is shown as a warning titled with the toolbar name,
                // so the exception does not reach the host.
                MessageBox.Show(ex.Message, ToolbarName, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void CorelApp_OnUpdatePluginCommand(string commandId, ref bool enabled, ref cdrCommandCheckState checkState)
        {
            // By default every command is enabled and unchecked. OPEN stays enabled even when no
            // document is open.
            enabled = true;
            checkState = cdrCommandCheckState.cdrCommandUnchecked;
            if (string.Equals(commandId, CmdOpen, StringComparison.OrdinalIgnoreCase)) return;
            if (string.Equals(commandId, CmdAdd, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(commandId, CmdArea, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(commandId, CmdPerimeter, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(commandId, CmdCount, StringComparison.OrdinalIgnoreCase))
            {
                // Selection commands are enabled only when there is an active document with at
                // least one selected object. Any COM error disables them.
                try { enabled = corelApp.ActiveDocument != null && corelApp.ActiveSelectionRange != null && corelApp.ActiveSelectionRange.Count > 0; }
                catch { enabled = false; }
            }
        }

        /// <summary>
        /// Returns false if the mutex is not acquired within 750 ms, or if the same document name
        /// and SVG were recorded less than 1800 ms ago. Otherwise it records the new fingerprint
        /// with the current time and returns true.
        /// </summary>
        private static bool ClaimAddSelectionGuard(string documentName, string sourceSvg)
        {
            // The "Local\\" named mutex serializes the read, check and write of the guard file
            // among processes in the same session.
            using (var mutex = new System.Threading.Mutex(false, "Local\\ValreVo_Corel_ADD_Debounce"))
            {
                bool owned = false;
                try
                {
                    owned = mutex.WaitOne(750);
                    if (!owned) return false;
                    string dir = BridgeDir();
                    Directory.CreateDirectory(dir);
                    string guard = Path.Combine(dir, "add_selection_guard.txt");
                    string fingerprint;
                    using (SHA256 sha = SHA256.Create())
                    {
                        byte[] raw = Encoding.UTF8.GetBytes((documentName ?? "") + "\n" + (sourceSvg ?? ""));
                        // The fingerprint is the SHA-256 of the name, a newline and the SVG,
                        // written as 64 uppercase hex characters. A null input counts as empty.
                        fingerprint = BitConverter.ToString(sha.ComputeHash(raw)).Replace("-", "");
                    }
                    long now = DateTime.UtcNow.Ticks;
                    if (File.Exists(guard))
                    {
                        try
                        {
                            string[] parts = File.ReadAllText(guard).Split('|');
                            long oldTicks;
                            if (parts.Length == 2 &&
                                long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out oldTicks) &&
                                string.Equals(parts[1], fingerprint, StringComparison.OrdinalIgnoreCase))
                            {
                                // Suppose a click was recorded at time T. A repeat at T+1.2 s
                                // gives 1200 ms, which is under 1800, so it is suppressed. A
                                // repeat at T+2 s is accepted and overwrites the record. If the
                                // clock has gone backwards, the elapsed time is clamped to 0 and
                                // the click counts as a duplicate.
                                double elapsedMs = TimeSpan.FromTicks(Math.Max(0L, now - oldTicks)).TotalMilliseconds;
                                if (elapsedMs < 1800.0) return false;
                            }
                        }
                        catch { }
                    }
                    // A guard file that is missing, malformed or unreadable is simply overwritten.
                    // The format is "ticks|fingerprint" in UTF-8 without a BOM.
                    File.WriteAllText(guard, now.ToString(CultureInfo.InvariantCulture) + "|" + fingerprint, new UTF8Encoding(false));
                    return true;
                }
                finally
                {
                    // The mutex is released only if it was acquired, because releasing a mutex you
                    // don't own throws.
                    if (owned) { try { mutex.ReleaseMutex(); } catch { } }
                }
            }
        }

        private void SendSelectionToDesktop()
        {
            try
            {
                ReloadLanguage(false);
                // The selection is refreshed before capture so the request reflects what is
                // selected right now.
                RefreshSelection();
                CapturedRequest captured = CaptureCanonicalRequest();
                string sourceSvg = Convert.ToString(captured.Request["source_svg"], CultureInfo.InvariantCulture);
                string documentName = Convert.ToString(captured.Request["document_name"], CultureInfo.InvariantCulture);
                // A suppressed duplicate only updates the status text. It neither publishes a
                // payload nor launches the desktop app.
                if (!ClaimAddSelectionGuard(documentName, sourceSvg))
                {
                    sessionText.Text = Tr("Звʼязок із Desktop: повторне додавання пропущено", "Desktop link: duplicate ADD suppressed");
                    sessionText.Foreground = Brushes.DarkOrange;
                    return;
                }

                // The payload is serialized and published only after the guard has accepted it.
                string payload = SerializeJson(captured.Request);
                PublishPending(payload);

                sessionText.Text = Tr("Звʼязок із Desktop: додано · ", "Desktop link: added · ") + captured.Session.DocumentName + " · " + captured.Session.SessionId;
                sessionText.Foreground = Brushes.DarkOrange;
                LaunchOrFocusDesktop();
            }
            catch (Exception ex)
            {
                // Errors are reported twice: in a warning dialog and in the status line in red.
                MessageBox.Show(ex.Message, "ValreVo — Corel Connector", MessageBoxButton.OK, MessageBoxImage.Warning);
                sessionText.Text = "ERROR: " + ex.Message;
                sessionText.Foreground = Brushes.IndianRed;
            }
        }
    }
}
