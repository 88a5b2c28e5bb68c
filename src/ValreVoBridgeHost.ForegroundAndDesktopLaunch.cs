/*
 * Brings CorelDRAW's window forward after an import, optionally fitting the view first, and
 * appends timestamped lines to an audit file in the bridge directory. It also writes a transfer
 * result as JSON and launches or focuses a companion desktop program. The program is found, in
 * order, by a packaged app ID route, an installed exe route, running unpackaged processes, and
 * finally a saved, searched or user-picked executable. Paths found or picked are saved through
 * SaveDesktopExe so later lookups stop at the saved path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Web.Script.Serialization;
using System.Globalization;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Corel.Interop.VGCore;

namespace SyriRen
{
    public sealed partial class ValreVoBridgeHost : UserControl
    {
        /// <summary>
        /// The handle and maximized state are read before any view work, so a maximized window can
        /// be restored afterwards. With fitView false, no fitting is done and only the window is
        /// raised.
        /// </summary>
        void PresentImportedResult(bool fitView)
        {
            // Fit the current selection when one exists; otherwise fit all
            // objects, then raise CorelDRAW and keep a maximized window maximized.
            bool fittedCurrentSelection = false;
            IntPtr corelHwnd = IntPtr.Zero;
            bool wasMaximized = false;
            try {
                // The host process's main window is treated as CorelDRAW's window; if it has none,
                // the handle stays zero and no foreground or maximize step runs.
                corelHwnd = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                if (corelHwnd != IntPtr.Zero) wasMaximized = IsZoomed(corelHwnd);
            } catch {}
            if (fitView) {
            try {
                dynamic window = corelApp.ActiveWindow;
                if (window != null) {
                    try {
                        dynamic range = corelApp.ActiveSelectionRange;
                        // Only a non-empty selection is fitted; an empty selection or a failed
                        // count falls through to fitting all objects.
                        if (range != null && SafeRangeCount(range) > 0) {
                            window.ActiveView.ToFitSelection();
                            fittedCurrentSelection = true;
                        }
                    } catch {}
                    if (!fittedCurrentSelection) {
                        try { window.ActiveView.ToFitAllObjects(); fittedCurrentSelection = true; } catch {}
                    }
                    // Refresh runs even when both fit calls failed.
                    try { window.Refresh(); } catch {}
                }
            } catch {}
            }
            bool foreground = false;
            if (corelHwnd != IntPtr.Zero) {
                foreground = TryForceForeground(corelHwnd);
                try {
                    // The window is maximized again only if it was maximized before and no longer
                    // is. A second foreground attempt follows, and foreground stays true if either
                    // attempt succeeded.
                    if (wasMaximized && !IsZoomed(corelHwnd)) {
                        ShowWindowAsync(corelHwnd, 3); // SW_MAXIMIZE
                        foreground = TryForceForeground(corelHwnd) || foreground;
                    }
                } catch {}
            }
            // Example: fitView true, no selection, and ToFitAllObjects succeeds, so the line reads
            // fitted=selection/all. If both fits throw, it reads fitted=no.
            AppendTransferAudit("PRESENT fitted=" + (fitView ? (fittedCurrentSelection ? "selection/all" : "no") : "skip") + " foreground=" + (foreground ? "ok" : "requested") + " preserveMax=" + (wasMaximized ? "yes" : "no"));
        }

        /// <summary>
        /// The timer runs on this control's Dispatcher at ApplicationIdle priority, so the Tick
        /// handler runs on the UI thread after the delay and after pending higher-priority work.
        /// </summary>
        void ScheduleCorelForegroundRetry(int delayMs)
        {
            // Reassert CorelDRAW's foreground once the UI is idle, without
            // refitting the view.
            try {
                var retryTimer = new System.Windows.Threading.DispatcherTimer(
                    System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                    Dispatcher) { Interval = TimeSpan.FromMilliseconds(delayMs) };
                retryTimer.Tick += (object sender, EventArgs args) => {
                        // Stopping inside the handler makes the timer fire once.
                        retryTimer.Stop();
                        PresentImportedResult(false);
                    };
                retryTimer.Start();
            } catch {}
        }

        static bool TryForceForeground(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero) return false;
            // Attach this UI thread's input queue to the current foreground
            // and target threads while raising z-order, then detach.  Without
            // the attach, Windows can reject SetForegroundWindow as a
            // background process request.
            try {
                IntPtr currentFg = GetForegroundWindow();
                uint currentThread = GetCurrentThreadId();
                // ignored receives the owning process ID, which is not used.
                uint fgThread = 0, ignored;
                if (currentFg != IntPtr.Zero) fgThread = GetWindowThreadProcessId(currentFg, out ignored);
                uint targetThread = GetWindowThreadProcessId(hwnd, out ignored);
                bool attachedFg = false, attachedTarget = false;
                try {
                    // A thread is never attached to itself, and the target thread is skipped when
                    // it is the same thread as the foreground one, which is already attached.
                    if (fgThread != 0 && fgThread != currentThread)
                        attachedFg = AttachThreadInput(currentThread, fgThread, true);
                    if (targetThread != 0 && targetThread != currentThread && targetThread != fgThread)
                        attachedTarget = AttachThreadInput(currentThread, targetThread, true);
                    BringWindowToTop(hwnd);
                    bool ok = SetForegroundWindow(hwnd);
                    try { SetFocus(hwnd); } catch {}
                    // Success also counts when SetForegroundWindow returns false but the window
                    // did end up in the foreground.
                    return ok || GetForegroundWindow() == hwnd;
                }
                finally {
                    // Only attachments that succeeded are undone, in reverse order of attaching.
                    if (attachedTarget) { try { AttachThreadInput(currentThread, targetThread, false); } catch {} }
                    if (attachedFg) { try { AttachThreadInput(currentThread, fgThread, false); } catch {} }
                }
            }
            catch {
                // If any of the calls above throws, a plain raise without input attachment is
                // tried.
                try { BringWindowToTop(hwnd); return SetForegroundWindow(hwnd); }
                catch { return false; }
            }
        }

        static void FocusProcess(Process p)
        {
            try {
                // A null process or one without a main window is ignored.
                if (p == null) return;
                var hwnd = p.MainWindowHandle;
                if (hwnd == IntPtr.Zero) return;
                TryForceForeground(hwnd);
            } catch {}
        }

        static void AppendTransferAudit(string message)
        {
            try {
                // Each line holds the local time with milliseconds, a pipe, and the message, with
                // null written as empty. Any failure is swallowed, so auditing never interrupts
                // the caller.
                string path = Path.Combine(BridgeDir(), "valrevo_transfer_audit.txt");
                string stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                File.AppendAllText(path, stamp + " | " + (message ?? "") + Environment.NewLine, new UTF8Encoding(false));
            } catch {}
        }

        static bool ReadSourceAuditOk(Dictionary<string,object> root)
        {
            try {
                object value;
                // Returns true only when source_audit is a dictionary whose ok entry converts to
                // true. A missing key, another type or a failed conversion gives false. Example:
                // {"source_audit":{"ok":"true"}} gives true, because the string is parsed as a
                // boolean.
                if (!root.TryGetValue("source_audit", out value)) return false;
                var audit = value as Dictionary<string,object>;
                if (audit == null) return false;
                object ok;
                return audit.TryGetValue("ok", out ok) && Convert.ToBoolean(ok, CultureInfo.InvariantCulture);
            } catch { return false; }
        }

        static void WriteTransferResult(Dictionary<string,object> result)
        {
            string bridge = BridgeDir();
            // Unlike the audit writer, this method lets I/O and serializer exceptions reach the
            // caller.
            Directory.CreateDirectory(bridge);
            string path = Path.Combine(bridge, "transfer_result.json");
            string tmp = Path.Combine(bridge, "transfer_result.tmp");
            // MaxJsonLength is raised so large results are not rejected by the serializer's
            // default limit.
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            // The full JSON goes to the .tmp file first, so transfer_result.json is created only
            // from a completely written file.
            File.WriteAllText(tmp, serializer.Serialize(result), new UTF8Encoding(false));
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        static string ReadDesktopRoute()
        {
            try {
                // Reads desktop-target.txt beside this assembly, trimmed. A missing file or any
                // error gives an empty string.
                string dir = Path.GetDirectoryName(typeof(ValreVoBridgeHost).Assembly.Location);
                string path = Path.Combine(dir, "desktop-target.txt");
                return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
            } catch { return ""; }
        }

        static string PackageRoute()
        {
            string route = InstalledDesktopRoute.Value;
            // Example: "aumid=Foo.Bar_1!App" yields "Foo.Bar_1!App" after the six prefix
            // characters are dropped. A missing prefix, no "!" or other characters give null, so
            // launching moves on to other routes.
            if (!route.StartsWith("aumid=", StringComparison.Ordinal)) return null;
            string aumid = route.Substring(6);
            return Regex.IsMatch(aumid, @"\A[A-Za-z0-9._-]+![A-Za-z0-9._-]+\z") ? aumid : null;
        }

        static string ProcessPackage(Process process)
        {
            IntPtr h = IntPtr.Zero;
            try {
                // The access flag is labeled LIMITED_QUERY, and the handle is closed in finally on
                // every path.
                h = OpenProcess(0x1000, false, process.Id); // LIMITED_QUERY
                if (h == IntPtr.Zero) return null;
                var id = new StringBuilder(256);
                uint len = (uint)id.Capacity;
                // A zero return means success. An app ID is preferred. If there is none, the
                // package family name plus "!ValreVo" is returned, and unpackaged processes or
                // failed calls give null.
                if (GetApplicationUserModelId(h, ref len, id) == 0) return id.ToString();
                var family = new StringBuilder(256);
                len = (uint)family.Capacity;
                return GetPackageFamilyName(h, ref len, family) == 0 ? family + "!ValreVo" : null;
            } catch { return null; } finally { if (h != IntPtr.Zero) CloseHandle(h); }
        }

        static string ProcessExe(Process process)
        {
            IntPtr h = IntPtr.Zero;
            try {
                h = OpenProcess(0x1000, false, process.Id);
                if (h == IntPtr.Zero) return null;
                // The 32768-character buffer fits long paths. With flag 0 the path comes back in
                // Win32 form, and a failed query gives null.
                var path = new StringBuilder(32768);
                uint len = (uint)path.Capacity;
                return QueryFullProcessImageName(h, 0, path, ref len) ? path.ToString() : null;
            } catch { return null; } finally { if (h != IntPtr.Zero) CloseHandle(h); }
        }

        void LaunchOrFocusDesktop()
        {
            // The packaged marker names the exact desktop AUMID; only a
            // process with that AUMID is focused, otherwise it is activated.
            string aumid = PackageRoute();
            if (aumid != null) {
                // Each process is disposed after its check. Only one with a visible main window
                // and a matching app ID is focused.
                foreach (Process p in Process.GetProcessesByName("ValreVo")) {
                    using (p) {
                        if (string.Equals(ProcessPackage(p), aumid, StringComparison.OrdinalIgnoreCase) && p.MainWindowHandle != IntPtr.Zero) { FocusProcess(p); return; }
                    }
                }
                // The activation manager class is created by CLSID, and the true argument makes a
                // lookup failure throw.
                Type t = Type.GetTypeFromCLSID(new Guid("45BA127D-10A8-46EA-8AB7-56EA9078943C"), true);
                var manager = (IApplicationActivationManager)Activator.CreateInstance(t);
                uint pid;
                // Activation passes empty arguments and no options, and the returned process ID is
                // unused. The COM object is released even if activation throws, and the exception
                // still reaches the caller.
                try { manager.ActivateApplication(aumid, "", 0, out pid); }
                finally { Marshal.ReleaseComObject(manager); }
                return;
            }
            string route = InstalledDesktopRoute.Value;
            // The exe route is used only when its file exists; otherwise the name-based search
            // below runs.
            if (route.StartsWith("exe=", StringComparison.Ordinal) && File.Exists(route.Substring(4))) {
                string exe = route.Substring(4);
                foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe))) {
                    using (p) {
                        // Matching the full image path, not just the name, keeps another copy with
                        // the same file name from being focused.
                        if (string.Equals(ProcessExe(p), exe, StringComparison.OrdinalIgnoreCase) && p.MainWindowHandle != IntPtr.Zero) { FocusProcess(p); return; }
                    }
                }
                Process.Start(new ProcessStartInfo { FileName = exe, WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = true });
                return;
            }
            foreach (string name in new[] { "ValreVo", "sign-system-desktop" }) {
                foreach (Process p in Process.GetProcessesByName(name)) {
                    using (p) {
                        // Only unpackaged processes are focused here, so a packaged instance is
                        // not picked when no package route is set.
                        if (ProcessPackage(p) == null && p.MainWindowHandle != IntPtr.Zero) { FocusProcess(p); return; }
                    }
                }
            }
            string exePath = FindDesktopExe();
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath)) {
                var dialog = new Microsoft.Win32.OpenFileDialog {
                           Title = "Choose ValreVo Desktop executable",
                           Filter = "ValreVo Desktop (ValreVo.exe)|ValreVo.exe|Executable (*.exe)|*.exe",
                           CheckFileExists = true,
                           Multiselect = false
                       };
                // Cancelling the dialog throws to the caller. A chosen file is saved so later
                // lookups find it without prompting.
                if (dialog.ShowDialog() != true) throw new FileNotFoundException("ValreVo Desktop executable was not selected.");
                exePath = dialog.FileName;
                SaveDesktopExe(exePath);
            }
            Process.Start(new ProcessStartInfo { FileName = exePath, WorkingDirectory = Path.GetDirectoryName(exePath), UseShellExecute = true });
        }

        static string FindDesktopExe()
        {
            // A saved path wins if it still exists; a stale one is ignored and the search
            // continues.
            string saved = LoadDesktopExe();
            if (!string.IsNullOrWhiteSpace(saved) && File.Exists(saved)) return saved;

            var candidates = new List<string>();
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

            // Candidates are checked in list order, and the first one that exists is saved and
            // returned.
            candidates.Add(Path.Combine(localAppData, "Programs", ToolbarName, "ValreVo.exe"));
            candidates.Add(Path.Combine(localAppData, ToolbarName, "ValreVo.exe"));
            candidates.Add(Path.Combine(programFiles, ToolbarName, "ValreVo.exe"));
            candidates.Add(Path.Combine(localAppData, "ValreVo Beta", "sign-system-desktop.exe"));
            candidates.Add(Path.Combine(localAppData, "Programs", "ValreVo Beta", "sign-system-desktop.exe"));
            candidates.Add(Path.Combine(localAppData, "Programs", ToolbarName, "sign-system-desktop.exe"));
            candidates.Add(Path.Combine(programFiles, ToolbarName, "sign-system-desktop.exe"));
            candidates.Add(Path.Combine(programFiles, "ValreVo Beta", "sign-system-desktop.exe"));
            candidates.Add(Path.Combine(localAppData, "SIGN SYSTEM Desktop Beta", "sign-system-desktop.exe"));
            candidates.Add(Path.Combine(localAppData, "Programs", "SIGN SYSTEM Desktop Beta", "sign-system-desktop.exe"));
            candidates.Add(Path.Combine(localAppData, "Programs", "sign-system-desktop", "sign-system-desktop.exe"));
            candidates.Add(Path.Combine(programFiles, "SIGN SYSTEM Desktop Beta", "sign-system-desktop.exe"));

            foreach (string candidate in candidates) {
                if (File.Exists(candidate)) {
                    SaveDesktopExe(candidate);
                    return candidate;
                }
            }

            // The uninstall registry is consulted only after every fixed path is missing. Null is
            // returned when it finds nothing.
            string found = FindDesktopFromUninstallRegistry();
            if (!string.IsNullOrWhiteSpace(found) && File.Exists(found)) {
                SaveDesktopExe(found);
                return found;
            }

            return null;
        }
    }
}
