/*
 * A hidden WPF control hosted in CorelDRAW that links the current selection to the ValreVo Desktop
 * app through a set of Corel plugin commands and a toolbar. The constructor reads a version string
 * from a version.txt file next to the assembly. It builds a small panel of status texts and
 * buttons, then collapses itself to an invisible 1×1 element. Once the control is Loaded, it
 * reloads the UI language, refreshes the selection display, starts the bridge timer and calls
 * EnsureToolbar. EnsureToolbar registers the commands and event handlers once per process, guarded
 * by a static flag under a lock. It then reuses or creates a single toolbar with the ToolbarName
 * name, deleting or hiding any duplicate bars that FindToolbarBar finds.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Corel.Interop.VGCore;

namespace SyriRen
{
    public sealed partial class ValreVoBridgeHost : UserControl
    {
        private const string Protocol = "valrevo-canonical-geometry/0.7-corel-subpaths";
        private const string ToolbarName = "ValreVo";
        private const string PluginCommandCategoryId = "ab489730-8791-45d2-a825-b78bbe0d6a5d";
        /// <summary>
        /// These command ids are registered with Corel in EnsureToolbar and reused as the toolbar
        /// button ids, in the order Open, Add, Area, Perimeter, Count.
        /// </summary>
        private const string CmdAdd = "ValreVo.AddSelection";
        private const string CmdArea = "ValreVo.Area";
        private const string CmdPerimeter = "ValreVo.Perimeter";
        private const string CmdCount = "ValreVo.Count";
        private const string CmdOpen = "ValreVo.OpenDesktop";

        /// <summary>
        /// Every CommandBars lookup and every plugin command registration or event subscription
        /// goes through this application object.
        /// </summary>
        private readonly Corel.Interop.VGCore.Application corelApp;
        private TextBlock statusText;
        private TextBlock selectionText;
        private TextBlock sessionText;
        private TextBlock titleText;
        private TextBlock subtitleText;
        private TextBlock helpText;
        private Button sendButton;
        private Button quickButton;
        private Button refreshButton;
        private System.Windows.Threading.DispatcherTimer bridgeTimer;
        /// <summary>
        /// Readonly and created in the constructor, so this queue instance lasts as long as the
        /// control.
        /// </summary>
        private readonly System.Collections.Generic.Queue<string> pendingSelectionQueue;
        private string uiLanguage;
        /// <summary>
        /// Starts at DateTime.MinValue, which is earlier than any real file timestamp.
        /// </summary>
        private DateTime languageFileStamp;
        private string bridgeVersion;
        /// <summary>
        /// Per-instance flag, set on every EnsureToolbar call. The static flag below is shared by
        /// all instances in the process and is only read or written inside the ProcessToolbarSync
        /// lock.
        /// </summary>
        private bool toolbarInitialized;
        private static bool processToolbarInitialized;

        /// <summary>
        /// Native calls for package identity, known-folder paths, process image paths, and bringing
        /// a window to the foreground with focus.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetApplicationUserModelId(IntPtr process, ref uint length, StringBuilder id);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetPackageFamilyName(IntPtr process, ref uint length, StringBuilder family);

        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath(ref Guid folder, uint flags, IntPtr token, out IntPtr path);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder path, ref uint length);

        [DllImport("kernel32.dll")]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool IsZoomed(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll")]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

        [DllImport("user32.dll")]
        private static extern bool BringWindowToTop(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr SetFocus(IntPtr hWnd);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        /// <summary>
        /// COM interface of the Windows shell activation manager, which starts a packaged app from
        /// its AppUserModelID and returns the new process id.
        /// </summary>
        [ComImport, Guid("2e941141-7f97-4756-ba1d-9decde894a3d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IApplicationActivationManager
        {
            void ActivateApplication([MarshalAs(UnmanagedType.LPWStr)] string appUserModelId, [MarshalAs(UnmanagedType.LPWStr)] string arguments, uint options, out uint processId);
        }

        public ValreVoBridgeHost(Corel.Interop.VGCore.Application app)
        {
            pendingSelectionQueue = new System.Collections.Generic.Queue<string>();
            uiLanguage = "uk";
            languageFileStamp = DateTime.MinValue;
            // ReadBridgeVersion below replaces this with the trimmed content of version.txt, or
            // with "unknown".
            bridgeVersion = "0.15.25-install";

            corelApp = app;
            bridgeVersion = ReadBridgeVersion();
            // BuildUi stores the TextBlock and Button fields that later methods update, and it
            // runs its own ReloadLanguage(true) first, so its Tr texts use the loaded language.
            Content = BuildUi();
            // Loaded still fires on a collapsed element, so the Loaded handler below runs even
            // though the control shows nothing.
            Visibility = Visibility.Collapsed;
            Width = 1;
            Height = 1;
            MinWidth = 1;
            MinHeight = 1;
            Opacity = 0;
            // Language is reloaded first, so the toolbar captions and tooltips built in
            // EnsureToolbar come from Tr in the current language; the toolbar step runs last.
            Loaded += (sender, eventArgs) =>
            {
                ReloadLanguage(true);
                RefreshSelection();
                StartBridgeTimer();
                EnsureToolbar();
            };
        }

        /// <summary>
        /// Returns "unknown" if the file is missing, holds only whitespace, or any step throws. A
        /// null directory falls back to "", which makes Path.Combine produce the relative path
        /// "version.txt".
        /// </summary>
        private static string ReadBridgeVersion()
        {
            try
            {
                string assemblyDir = Path.GetDirectoryName(typeof(ValreVoBridgeHost).Assembly.Location);
                string versionFile = Path.Combine(assemblyDir ?? "", "version.txt");
                if (File.Exists(versionFile))
                {
                    string value = File.ReadAllText(versionFile, Encoding.UTF8).Trim();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }
            }
            catch
            {
            }
            return "unknown";
        }

        /// <summary>
        /// With bridgeVersion "0.15.25" this gives "ValreVo · Bridge v0.15.25", which is used as
        /// the subtitle prefix and as the caption of the Open command.
        /// </summary>
        private string BridgeCaption()
        {
            return "ValreVo · Bridge v" + bridgeVersion;
        }

        private string BridgeTooltip()
        {
            // Tr is given the Ukrainian text first and the English text second.
            return Tr(
                "ValreVo · Corel Bridge v" + bridgeVersion + " · відкрити Desktop",
                "ValreVo · Corel Bridge v" + bridgeVersion + " · open Desktop");
        }

        private UIElement BuildUi()
        {
            ReloadLanguage(true);

            // All controls are stacked vertically in this order: title, subtitle, status,
            // selection, session, send button, bottom button row, help text.
            StackPanel panel = new StackPanel { Margin = new Thickness(12) };
            titleText = new TextBlock { Text = "VALREVO", FontSize = 20, FontWeight = FontWeights.Bold };
            subtitleText = new TextBlock
            {
                Text = BridgeCaption() + " · Desktop",
                Foreground = Brushes.Gray,
                Margin = new Thickness(0, 1, 0, 9)
            };
            panel.Children.Add(titleText);
            panel.Children.Add(subtitleText);

            statusText = new TextBlock { Text = Tr("Corel: підключено", "Corel: connected"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 3) };
            // "?" is the placeholder selection count until RefreshSelection runs.
            selectionText = new TextBlock { Text = Tr("Виділено: ?", "Selected: ?"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 5) };
            sessionText = new TextBlock { Text = Tr("Звʼязок із Desktop: очікує", "Desktop link: idle"), Foreground = Brushes.Gray, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
            panel.Children.Add(statusText);
            panel.Children.Add(selectionText);
            panel.Children.Add(sessionText);

            sendButton = new Button
            {
                Content = Tr("ДОДАТИ ВИДІЛЕНЕ В VALREVO", "ADD SELECTION TO VALREVO"),
                MinHeight = 44,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 7)
            };
            sendButton.Click += (sender, eventArgs) => SendSelectionToDesktop();
            panel.Children.Add(sendButton);

            // Two equal star columns with a fixed 7-pixel gutter between them; the quick-info
            // button goes in column 0 and the refresh button in column 2.
            Grid bottomRow = new Grid();
            bottomRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bottomRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(7) });
            bottomRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            quickButton = new Button { Content = Tr("ПЛОЩА + ПЕРИМЕТР", "AREA + PERIMETER"), MinHeight = 36 };
            quickButton.Click += (sender, eventArgs) => ShowQuickInfo();
            Grid.SetColumn(quickButton, 0);
            bottomRow.Children.Add(quickButton);

            refreshButton = new Button { Content = Tr("ОНОВИТИ", "REFRESH"), MinHeight = 36 };
            refreshButton.Click += (sender, eventArgs) =>
            {
                // The refresh button reloads the language with false, unlike the true used at
                // construction and on Loaded, then redraws the selection info.
                ReloadLanguage(false);
                RefreshSelection();
            };
            Grid.SetColumn(refreshButton, 2);
            bottomRow.Children.Add(refreshButton);
            panel.Children.Add(bottomRow);

            helpText = new TextBlock
            {
                Text = Tr(
                    "Кожне натискання додає окремий пакет у ДЖЕРЕЛА Desktop. Готову розкладку ValreVo можна імпортувати в поточний або новий документ Corel. Вихідні файли не змінюються.",
                    "Each click adds a separate batch to Desktop SOURCES. ValreVo can import the finished nesting into any current active or new Corel document. Source files are never modified."),
                Foreground = Brushes.Gray,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 9, 0, 0)
            };
            panel.Children.Add(helpText);
            return panel;
        }

        /// <summary>
        /// Scans every command bar and matches its name to ToolbarName ignoring case. The first
        /// match is kept and later matches are collected as duplicates. A bar whose Name read
        /// throws gets "" and never matches. If enumeration itself throws, whatever was found so
        /// far is still returned, and null means no bar matched.
        /// </summary>
        private object FindToolbarBar()
        {
            object found = null;
            System.Collections.Generic.List<object> duplicates = new System.Collections.Generic.List<object>();
            try
            {
                foreach (dynamic bar in corelApp.CommandBars)
                {
                    string barName = "";
                    try
                    {
                        barName = Convert.ToString(bar.Name, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                    }
                    if (string.Equals(barName, ToolbarName, StringComparison.OrdinalIgnoreCase))
                    {
                        if (found == null)
                        {
                            found = bar;
                        }
                        else
                        {
                            duplicates.Add(bar);
                        }
                    }
                }
            }
            catch
            {
            }

            // Duplicates are processed from last to first. Each is deleted if possible; if Delete
            // throws, it is hidden and disabled instead, each step in its own try, so only the
            // first bar remains usable.
            for (int i = duplicates.Count - 1; i >= 0; i--)
            {
                object duplicate = duplicates[i];
                bool removed = false;
                try
                {
                    dynamic duplicateAny = duplicate;
                    duplicateAny.Delete();
                    removed = true;
                }
                catch
                {
                }
                if (!removed)
                {
                    try
                    {
                        dynamic duplicateAny = duplicate;
                        duplicateAny.Visible = false;
                    }
                    catch
                    {
                    }
                    try
                    {
                        dynamic duplicateAny = duplicate;
                        duplicateAny.Enabled = false;
                    }
                    catch
                    {
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Registers the commands and builds the toolbar once per process, then marks this instance
        /// initialized and updates the toolbar language on every call.
        /// </summary>
        private void EnsureToolbar()
        {
            lock (ProcessToolbarSync)
            {
                if (!processToolbarInitialized)
                {
                    // Each row holds the command id, caption, tooltip and icon file name. The row
                    // index also picks the button width: index 0, the Open command, gets 160 and
                    // the others get 90.
                    string[][] commands =
                    {
                        new[] { CmdOpen, BridgeCaption(), BridgeTooltip(), "open.png" },
                        new[] { CmdAdd, Tr("ДОДАТИ", "ADD"), Tr("Додати виділене в ValreVo", "Add selection to ValreVo"), "add.png" },
                        new[] { CmdArea, Tr("ПЛОЩА", "AREA"), Tr("Чиста площа виділення", "Net area of selection"), "area.png" },
                        new[] { CmdPerimeter, Tr("ПЕРИМЕТР", "PERIMETER"), Tr("Сумарний периметр виділення", "Total perimeter of selection"), "perimeter.png" },
                        new[] { CmdCount, Tr("КІЛЬКІСТЬ", "COUNT"), Tr("Кількість виділених об'єктів", "Selected object count"), "count.png" }
                    };
                    foreach (string[] command in commands)
                    {
                        // Each registration is wrapped on its own, so a failure for one command,
                        // for example one already registered, does not skip the rest.
                        try { corelApp.AddPluginCommand(command[0], command[1], command[2]); } catch { }
                    }
                    // Subscribing only inside the once-per-process block keeps a second host
                    // instance from attaching the same handlers again.
                    try { corelApp.OnPluginCommand += CorelApp_OnPluginCommand; } catch { }
                    try { corelApp.OnUpdatePluginCommand += CorelApp_OnUpdatePluginCommand; } catch { }
                    try
                    {
                        dynamic bar = FindToolbarBar();
                        // If no bar named ToolbarName exists, a new one is added; otherwise the
                        // surviving bar from FindToolbarBar is reused.
                        if (bar == null) bar = corelApp.CommandBars.Add(ToolbarName);
                        for (int i = 0; i < commands.Length; i++)
                        {
                            EnsureToolbarButton(bar, commands[i][0], commands[i][1], commands[i][2], commands[i][3], i == 0 ? 160 : 90);
                        }
                        bar.Visible = true;
                    }
                    catch
                    {
                    }
                    // The flag is set even if the toolbar steps above threw, so no later instance
                    // in this process retries them.
                    processToolbarInitialized = true;
                }
            }
            // These run outside the lock on every call, so an instance created after the first one
            // still updates the toolbar to its language.
            toolbarInitialized = true;
            UpdateToolbarLanguage();
        }
    }
}
