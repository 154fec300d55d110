/*
 * Hosts a web dashboard in a WebView2 control that only loads a fixed set of hosts, and turns
 * print requests from its pages into jobs for the receipt printer chosen in its own menu. Each
 * page gets a script injected at document creation, preceded by a JSON config that carries the
 * current printer name. Pages post JSON messages that HandleMessage routes: bill HTML goes to
 * PrintQueue, a printer-page address goes to BackgroundPrinter, and heartbeats from that
 * background window update the status text. One AppSettings object is shared by the menus, the
 * injected config and window placement, and is saved after each change. StartWebView runs once the
 * form is shown and must check the runtime, create the shared environment, register the script,
 * then start the queue and background window before the first navigation. Closing the window only
 * hides it to the tray unless Quit ran first, and named events let another process show or quit
 * it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using WinForms = Microsoft.Web.WebView2.WinForms;

namespace MelvaRel
{
    // The whole app: one WebView2 over the Wellano dashboard, a menu to pick the printer,
    // and a logger that keeps printing in the background after everyone signs out.
    sealed class MainForm : Form
    {
        /// <summary>
        /// Command-line options: Url overrides the start page, Dev adds localhost to Allowed and
        /// enables dev tools, and DebugPort opens remote debugging when above zero.
        /// </summary>
        readonly Options opts;
        /// <summary>
        /// Loaded once when the form is built; each site that changes a setting calls Save itself,
        /// except zoom, which is stored on the next save.
        /// </summary>
        readonly AppSettings settings = AppSettings.Load();

        /// <summary>
        /// Windows power API, called only by KeepAwake.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern uint SetThreadExecutionState(uint flags);

        readonly WinForms.WebView2 web = new WinForms.WebView2();
        readonly MenuStrip menu = new MenuStrip();
        readonly ToolStripMenuItem printerMenu = new ToolStripMenuItem();
        readonly ToolStripMenuItem appMenu = new ToolStripMenuItem("App");
        readonly ToolStripLabel status = new ToolStripLabel();
        readonly NotifyIcon tray = new NotifyIcon();
        /// <summary>
        /// Named events created in WatchSignals, so another process that opens the same names can
        /// set them.
        /// </summary>
        EventWaitHandle showSignal, quitSignal;
        /// <summary>
        /// Script text read from an embedded resource; AddShimAsync puts the config assignment in
        /// front of it.
        /// </summary>
        readonly string shim = Program.ResourceText("print-shim.js");
        /// <summary>
        /// One environment, so the main view, PrintQueue and BackgroundPrinter share the same
        /// browser data folder.
        /// </summary>
        CoreWebView2Environment env;
        /// <summary>
        /// Null until StartWebView reaches it, which is why each user of queue and background
        /// checks for null first.
        /// </summary>
        PrintQueue queue;
        BackgroundPrinter background;
        readonly DateTime startedAt = DateTime.Now;
        /// <summary>
        /// Maps each view to the id of its injected script, so re-adding after a printer change
        /// removes the old copy instead of stacking a second one.
        /// </summary>
        readonly Dictionary<CoreWebView2, string> shimIds = new Dictionary<CoreWebView2, string>();
        /// <summary>
        /// Installed runtime version; null when none was found, and shown as "?" in About.
        /// </summary>
        string runtime;
        /// <summary>
        /// Shop name from the last background heartbeat; a change triggers a fresh status line.
        /// </summary>
        string printingFor;
        /// <summary>
        /// quitting separates a real quit from close-to-tray; askedForPrinter limits the balloon
        /// and open menu to once per run; backgroundUp records whether a heartbeat has arrived
        /// since the start or since the last reported trouble.
        /// </summary>
        bool quitting, askedForPrinter, backgroundUp;

        static readonly Color Green = Color.FromArgb(0x1b, 0x6b, 0x3a);
        static readonly Color Red = Color.FromArgb(0xb9, 0x2d, 0x1e);
        /// <summary>
        /// Printer names that point to files or other apps rather than paper; Guess never picks
        /// one.
        /// </summary>
        static readonly Regex Virtual = new Regex(@"pdf|xps|onenote|fax|send to|writer|snagit|print to", RegexOptions.IgnoreCase);
        // Receipt printers. "POS" and "KOT" are where people name kitchen printers too.
        static readonly Regex Receipt = new Regex(@"pos|receipt|thermal|xprinter|xp-|tm-|tvs|rp\s?\d|58|80|epson|gp-|zjiang|hoin|bixolon|citizen|everycom|retsol|sewoo|rongta|kot|bill", RegexOptions.IgnoreCase);

        /// <summary>
        /// Sets up the window, menus and tray icon only. The web view is started later, in OnShown,
        /// once the form exists on screen.
        /// </summary>
        public MainForm(Options opts)
        {
            this.opts = opts;
            Text = "MelvaRel";
            using (var icon = Program.Resource("app.ico")) Icon = new Icon(icon);
            MinimumSize = new Size(560, 420);
            KeyPreview = true;

            // Runs before the form is shown, because StartPosition and Bounds only take effect
            // then.
            PlaceWindow();

            // The printer list is rebuilt each time the menu opens, so newly installed printers
            // and the current tick show up. It is also built once here, so the menu has items from
            // the start.
            printerMenu.DropDownOpening += (sender, e) => BuildPrinterMenu();
            BuildPrinterMenu();
            BuildAppMenu();

            status.Alignment = ToolStripItemAlignment.Right;
            status.Margin = new Padding(0, 0, 8, 0);
            menu.Items.Add(printerMenu);
            menu.Items.Add(appMenu);
            menu.Items.Add(status);
            menu.BackColor = Color.White;
            menu.Padding = new Padding(4, 3, 4, 3);
            UpdatePrinterText();
            SetStatus("Starting…", false);

            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = Color.White;
            // WinForms docks controls in reverse z-order, so the fill control is brought to the
            // front and docked last. That way it takes only the space below the top menu strip.
            Controls.Add(web);
            Controls.Add(menu);
            MainMenuStrip = menu;
            web.BringToFront();

            tray.Icon = new Icon(Icon, SystemInformation.SmallIconSize);
            tray.Text = "MelvaRel";
            var trayMenu = new ContextMenuStrip();
            // The Open item is bolded as the default action; the Font expression reads the item
            // just added, which is last in the collection.
            trayMenu.Items.Add("Open MelvaRel", null, (sender, e) => ShowFromTray()).Font =
                new Font(trayMenu.Items[trayMenu.Items.Count - 1].Font, FontStyle.Bold);
            trayMenu.Items.Add("Quit MelvaRel", null, (sender, e) => Quit());
            tray.ContextMenuStrip = trayMenu;
            tray.DoubleClick += (sender, e) => ShowFromTray();
            tray.BalloonTipClicked += (sender, e) => ShowFromTray();
            tray.Visible = true;

            // Reapplies the saved keep-awake choice at start.
            KeepAwake(settings.KeepAwake);
            WatchSignals();
        }

        public string PrinterName { get { return settings.Printer; } }
        public bool Direct { get { return settings.Direct; } }
        public bool Cut { get { return settings.Cut; } }

        /// <summary>
        /// Neutral status shown while a job is sent.
        /// </summary>
        public void Printing() { SetStatus("Printing…", false); }

        /// <summary>
        /// A null problem means success. The warning balloon appears only when the user may not see
        /// the status line: the window is hidden, minimized or lacks focus.
        /// </summary>
        public void Printed(string printer, string problem)
        {
            if (problem != null)
            {
                SetStatus("Printer problem: " + problem, true);
                if (!Visible || WindowState == FormWindowState.Minimized || !ContainsFocus)
                    tray.ShowBalloonTip(15000, "A bill didn't print", problem, ToolTipIcon.Warning);
            }
            else SetStatus("Printed on " + printer + " at " + DateTime.Now.ToString("h:mm tt", CultureInfo.InvariantCulture), false);
        }

        /// <summary>
        /// Always shown in red as a problem.
        /// </summary>
        public void Note(string text) { SetStatus(text, true); }

        /// <summary>
        /// Brings the window forward and sets the red status on every call. The balloon and the
        /// open printer menu happen once per run.
        /// </summary>
        public void AskForPrinter()
        {
            ShowFromTray();
            SetStatus("A bill is waiting: pick the bill printer under “Printer” (top left).", true);
            if (askedForPrinter) return;
            askedForPrinter = true;
            tray.ShowBalloonTip(15000, "Pick the bill printer",
                "Click “Printer” at the top left of MelvaRel and choose the receipt printer.", ToolTipIcon.Info);
            // Deferred with BeginInvoke so the menu opens after the window activation above is
            // handled.
            BeginInvoke((Action)(() => printerMenu.ShowDropDown()));
        }

        /// <summary>
        /// async void override; StartWebView catches its own errors and reports them through Fail
        /// or NeedRuntime.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            await StartWebView();
        }

        async Task StartWebView()
        {
            // The loader folder must be set before any other environment call. A missing runtime
            // leaves runtime null and leads to NeedRuntime; any other error ends startup through
            // Fail.
            try { CoreWebView2Environment.SetLoaderDllFolderPath(Program.LibDir); runtime = CoreWebView2Environment.GetAvailableBrowserVersionString(); }
            catch (WebView2RuntimeNotFoundException) { runtime = null; }
            catch (Exception ex) { Fail("MelvaRel couldn't start.", ex); return; }
            if (string.IsNullOrEmpty(runtime)) { NeedRuntime(); return; }

            try
            {
                // Chromium switches that keep timers and rendering at full speed while the window
                // is hidden or covered, so printing goes on from the tray. Autoplay is allowed
                // without a click.
                var extra = "--disable-background-timer-throttling --disable-renderer-backgrounding " +
                    "--disable-backgrounding-occluded-windows --autoplay-policy=no-user-gesture-required";
                // Only for debugging the printer shim: port 0 (normal) keeps the debugging port off.
                if (opts.DebugPort > 0) extra += " --remote-debugging-port=" + opts.DebugPort;
                // Browser data lives under the app's data folder, so sign-ins persist across
                // restarts.
                env = await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(Program.DataDir, "WebView2"),
                    new CoreWebView2EnvironmentOptions(extra));
                await web.EnsureCoreWebView2Async(env);

                var core = web.CoreWebView2;
                // Appends an app marker to the normal user agent string, so the server can tell
                // requests from this app.
                core.Settings.UserAgent = core.Settings.UserAgent + " MelvaRel/1.1.0 (Windows)";
                core.Settings.AreDevToolsEnabled = opts.Dev || opts.DebugPort > 0;
                core.Settings.IsStatusBarEnabled = false;
                core.NavigationStarting += OnNavigationStarting;
                core.NewWindowRequested += OnNewWindow;
                core.WebMessageReceived += OnMessage;
                // Each address change may be saved as the reopen address; Remember filters out the
                // transient ones.
                core.SourceChanged += (sender, e) => Remember(core.Source);
                core.DocumentTitleChanged += (sender, e) =>
                    Text = (string.IsNullOrEmpty(core.DocumentTitle) ? "MelvaRel" : core.DocumentTitle + " · MelvaRel");
                core.ProcessFailed += OnProcessFailed;
                core.PermissionRequested += OnPermission;

                // The saved zoom is used only strictly between 0.25 and 5, so an unset 0 leaves
                // the default.
                if (settings.Zoom > 0.25 && settings.Zoom < 5) web.ZoomFactor = settings.Zoom;
                web.ZoomFactorChanged += (sender, e) => settings.Zoom = web.ZoomFactor;

                // Runs before the script is injected, so a guessed printer is already in the first
                // config.
                FirstRun();
                await InstallShimAsync();

                // Created only after the script is registered; both use the shared environment.
                queue = new PrintQueue(this, env);
                await queue.StartAsync();
                background = new BackgroundPrinter(this, env);
                // The background window starts now only for a remembered printer page that still
                // passes PrinterPageOk. Otherwise it waits for a printerPage message from the
                // dashboard.
                if (PrinterPageOk(settings.PrinterPage)) await background.StartAsync(settings.PrinterPage);

                // Navigation comes last, so the injected script is in place for the first
                // document.
                core.Navigate(StartUrl());
                // Picks one of three texts: no printer (shown red), printer plus a saved printer
                // page, or a printer that still needs a sign-in to learn the page.
                SetStatus(string.IsNullOrEmpty(settings.Printer) ? "Pick the bill printer under “Printer”."
                    : PrinterPageOk(settings.PrinterPage)
                        ? "Starting printing on " + settings.Printer + "…"
                        : "Sign in once: then bills and kitchen slips print on " + settings.Printer + ", even after you sign out.",
                    string.IsNullOrEmpty(settings.Printer));
            }
            catch (Exception ex) { Fail("MelvaRel couldn't open the dashboard.", ex); }
        }

        // The first time: guess a receipt printer and point bills at it.
        void FirstRun()
        {
            // Runs once per settings file, because Configured is saved as true. A printer already
            // set is kept, and Guess may return null, which leaves the menu reading "pick one".
            if (settings.Configured) return;
            settings.Configured = true;
            if (string.IsNullOrEmpty(settings.Printer)) settings.Printer = Guess();
            settings.Save();
            UpdatePrinterText();
            if (!string.IsNullOrEmpty(settings.Printer))
                tray.ShowBalloonTip(12000, "Bills will print on " + settings.Printer,
                    "To use another printer, click “Printer” at the top left of MelvaRel.", ToolTipIcon.Info);
        }

        async Task InstallShimAsync()
        {
            if (web.CoreWebView2 != null) await AddShimAsync(web.CoreWebView2);   // now, and for any new page
        }

        // The printer config is injected as part of the same script, so it arrives before any
        // page script and never needs a reload.
        public async Task AddShimAsync(CoreWebView2 core)
        {
            // Drops this view's earlier registration, if there is one, before adding the new one.
            string old;
            if (shimIds.TryGetValue(core, out old)) core.RemoveScriptToExecuteOnDocumentCreated(old);
            // Serialized as a JSON object, for example {"printer":"POS-58","dev":false,...}. A
            // null printer becomes an empty string, so the script always finds a string.
            var config = new Dictionary<string, object>();
            config["printer"] = settings.Printer ?? "";
            config["dev"] = opts.Dev;
            config["background"] = true;
            config["version"] = "1.1.0";
            // Stores the new id so the next call can remove this script.
            shimIds[core] = await core.AddScriptToExecuteOnDocumentCreatedAsync(
                "window.__melvaRelConfig = " + new JavaScriptSerializer().Serialize(config) + ";\n" + shim);
        }

        /// <summary>
        /// Accepts only an absolute address on an allowed host whose path starts with "/printer/".
        /// A bare "/printer" without the trailing slash fails.
        /// </summary>
        bool PrinterPageOk(string url)
        {
            Uri u;
            return !string.IsNullOrEmpty(url) && Uri.TryCreate(url, UriKind.Absolute, out u) && Allowed(u)
                && u.AbsolutePath.StartsWith("/printer/", StringComparison.Ordinal);
        }

        /// <summary>
        /// Order of preference: the --url option, then the saved last address, then the fixed
        /// sign-in page.
        /// </summary>
        string StartUrl()
        {
            Uri u;
            // `--url` wins over the address remembered from last time, which is otherwise where the
            // app reopens. It is only ever allowed to point at a page the shim accepts.
            if (!string.IsNullOrEmpty(opts.Url) && Uri.TryCreate(opts.Url, UriKind.Absolute, out u) && Allowed(u)) return opts.Url;
            // The saved address is checked again because Allowed depends on Dev: a localhost
            // address saved in dev mode is skipped in a normal run.
            if (!string.IsNullOrEmpty(settings.LastUrl) && Uri.TryCreate(settings.LastUrl, UriKind.Absolute, out u)
                && Allowed(u)) return settings.LastUrl;
            return "https://wellano.example/signin?next=%2Fdashboard";
        }

        // Only the dashboard is part of the app. Anything else opens in the browser, and the app
        // refuses to load it, so no outside page ends up next to the shop's dashboard.
        public bool Allowed(Uri u)
        {
            var host = u.Host.ToLowerInvariant();
            if (u.Scheme == Uri.UriSchemeHttps && (host == "wellano.example" || host.EndsWith(".wellano.example", StringComparison.Ordinal)
                || host == "logger.example")) return true;
            if (opts.Dev && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
                return host == "localhost" || host == "127.0.0.1";
            return false;
        }

        /// <summary>
        /// Only allowed, non-API, non-printer addresses are saved as the place to reopen.
        /// </summary>
        void Remember(string url)
        {
            Uri u;
            // API, print and other addresses are transient and would send the next start back to a
            // page that only makes sense mid-flow.
            if (!Uri.TryCreate(url, UriKind.Absolute, out u) || !Allowed(u)
                || u.AbsolutePath.StartsWith("/api/", StringComparison.Ordinal)
                || u.AbsolutePath.StartsWith("/printer/", StringComparison.Ordinal)) return;
            // Skips the write when the address has not changed, since SourceChanged can fire for
            // the same address again.
            if (settings.LastUrl == url) return;
            settings.LastUrl = url;
            settings.Save();
        }

        /// <summary>
        /// Allowed hosts and about:, data: and blob: addresses load in place. Anything else is
        /// cancelled and handed to OpenOutside, which only launches a short list of schemes.
        /// </summary>
        void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            Uri u;
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out u)) return;
            if (Allowed(u) || u.Scheme == "about" || u.Scheme == "data" || u.Scheme == "blob") return;
            e.Cancel = true;
            OpenOutside(e.Uri);
        }

        /// <summary>
        /// Allowed, about: and blob: popups are left to WebView2's default handling; the rest are
        /// marked handled and passed to OpenOutside.
        /// </summary>
        void OnNewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            Uri u;
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out u) || Allowed(u) || u.Scheme == "about" || u.Scheme == "blob") return;
            e.Handled = true;
            OpenOutside(e.Uri);
        }

        /// <summary>
        /// Only web, mail, phone and two app-link schemes are launched, through the shell's
        /// registered handler. Any other scheme is dropped silently.
        /// </summary>
        void OpenOutside(string url)
        {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return;
            var scheme = u.Scheme.ToLowerInvariant();
            if (scheme != "http" && scheme != "https" && scheme != "mailto" && scheme != "tel" && scheme != "whatsapp" && scheme != "upi") return;
            try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
            catch (Exception) { /* no browser registered */ }
        }

        /// <summary>
        /// Messages from the main view are never treated as background messages.
        /// </summary>
        void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            HandleMessage(e, false);
        }

        /// <summary>
        /// Shared by both windows. The flag marks messages from the background window: only those
        /// count as heartbeats, and only the main view may set the printer page.
        /// </summary>
        public void HandleMessage(CoreWebView2WebMessageReceivedEventArgs e, bool fromBackground)
        {
            Uri src;
            // Messages from pages outside Allowed are ignored.
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out src) || !Allowed(src)) return;
            string text;
            // TryGetWebMessageAsString throws ArgumentException when the page posted a non-string
            // value; the raw JSON is used instead. Either way the text is parsed below as a JSON
            // object.
            try { text = e.TryGetWebMessageAsString(); }
            catch (ArgumentException) { text = e.WebMessageAsJson; }
            Dictionary<string, object> message;
            // The limit is raised to 32 MiB because a bill arrives as a whole HTML document.
            // Malformed JSON, or anything that is not an object, is dropped without a message.
            try { message = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 }.Deserialize<Dictionary<string, object>>(text); }
            catch (Exception) { return; }
            object kind;
            if (message == null || !message.TryGetValue("type", out kind)) return;
            // The type must be exactly the string "print". HTML that arrives before the queue
            // exists is dropped, not held.
            if ("print".Equals(kind))
            {
                object html;
                if (message.TryGetValue("html", out html) && html is string && queue != null) queue.Add((string)html);
            }
            else if ("printerPage".Equals(kind) && !fromBackground)
            {
                object url, shop;
                message.TryGetValue("url", out url);
                message.TryGetValue("shop", out shop);
                UsePrinterPage(url as string, shop as string);
            }
            else if ("printerAlive".Equals(kind))
            {
                if (fromBackground && background != null)
                {
                    object shop;
                    message.TryGetValue("shop", out shop);
                    // The status changes only on the first heartbeat after a start or trouble, or
                    // when the shop changes. Repeated heartbeats for the same shop leave other
                    // status messages in place.
                    bool wasUp = backgroundUp;
                    background.Heard();
                    backgroundUp = true;
                    string who = shop as string;
                    if (!wasUp || who != printingFor)
                    {
                        printingFor = who;
                        if (!string.IsNullOrEmpty(settings.Printer))
                            SetStatus("Ready: bills and kitchen slips for " + (string.IsNullOrEmpty(who) ? "your café" : who) +
                                " print on " + settings.Printer + ", signed in or not", false);
                    }
                }
            }
        }

        // Points the always-on window at a page it serves, and keeps remembering across restarts.
        async void UsePrinterPage(string url, string shop)
        {
            // Rejects pages that fail PrinterPageOk, and calls made before the background window
            // exists. It does nothing when the page is both saved and already loaded. Otherwise it
            // saves the page and shop, then restarts the background window, with errors swallowed
            // because this method is async void.
            if (!PrinterPageOk(url) || background == null) return;
            if (url == settings.PrinterPage && background.Url == url) return;
            settings.PrinterPage = url;
            settings.PrinterShop = shop;
            settings.Save();
            try { await background.StartAsync(url); } catch (Exception) { }
        }

        // Called by the background watcher when the logger keeps failing to load: the status bar
        // then says why, instead of showing a green "printing" over a window that printed nothing.
        public void BackgroundTrouble(int retries)
        {
            // Clears backgroundUp, so the next heartbeat announces "Ready" again. The red message
            // appears only from the second retry on: retries 1 leaves the status alone, retries 2
            // shows it.
            backgroundUp = false;
            if (retries >= 2)
                SetStatus("Bills and kitchen slips can't print right now: no internet, or the printing link was reset " +
                    "(sign in once to fix). Trying again…", true);
        }

        void OnPermission(object sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            // Notifications from the dashboard are allowed without asking.
            Uri u;
            // Only notification requests from allowed origins are granted here; every other
            // request keeps WebView2's default state.
            if (e.PermissionKind == CoreWebView2PermissionKind.Notifications
                && Uri.TryCreate(e.Uri, UriKind.Absolute, out u) && Allowed(u))
                e.State = CoreWebView2PermissionState.Allow;
        }

        void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            // A browser crash quits the app either way. After more than a minute up it sets
            // Program's restart flag silently; within the first minute it shows a message instead
            // and sets no restart.
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
            {
                // A long outage should not leave a broken window behind; a crash right on start should.
                Program.RestartRequested = DateTime.Now - startedAt > TimeSpan.FromMinutes(1);
                if (!Program.RestartRequested)
                    MessageBox.Show(this, "The dashboard stopped working. Open MelvaRel again.",
                        "MelvaRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Quit();
                return;
            }
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited
                || e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
            {
                // A crashed or hung page is reloaded in place; a failing reload is ignored.
                try { web.Reload(); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Offers the runtime download page, then quits whatever the answer.
        /// </summary>
        void NeedRuntime()
        {
            SetStatus("Needs Microsoft Edge WebView2", true);
            if (MessageBox.Show(this,
                "MelvaRel needs Microsoft Edge WebView2, a free part of Windows from Microsoft.\n\n" +
                "Open Microsoft's download page now? Install it, then open MelvaRel again.",
                "MelvaRel", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                OpenOutside("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
            Quit();
        }

        /// <summary>
        /// Leaves the window open with a red status and shows the exception message.
        /// </summary>
        void Fail(string what, Exception ex)
        {
            SetStatus(what, true);
            MessageBox.Show(this, what + "\n\n" + ex.Message, "MelvaRel", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        // ---------------------------------------------------------------- printers & menu

        static List<string> Printers()
        {
            // Sorted case-insensitively in the current culture, so Guess picks the first match
            // alphabetically. A spooler error yields an empty list.
            var list = new List<string>();
            try { foreach (string p in PrinterSettings.InstalledPrinters) list.Add(p); }
            catch (Exception) { /* spooler unavailable */ }
            list.Sort(StringComparer.CurrentCultureIgnoreCase);
            return list;
        }

        static string DefaultPrinter()
        {
            // A new PrinterSettings holds Windows' default printer; any error returns null.
            try { return new PrinterSettings().PrinterName; }
            catch (Exception) { return null; }
        }

        // The printer people actually use for bills: a receipt-paper one, else Windows' own
        // default when that is a real printer (not "Microsoft Print to PDF" and its kind).
        static string Guess()
        {
            // Example: given "Microsoft Print to PDF" and "POS-58", the PDF printer fails the
            // receipt test, and "POS-58" matches Receipt but not Virtual, so it is chosen. With no
            // match, the Windows default is used unless it is virtual.
            foreach (string p in Printers())
                if (Receipt.IsMatch(p) && !Virtual.IsMatch(p)) return p;
            string def = DefaultPrinter();
            return string.IsNullOrEmpty(def) || Virtual.IsMatch(def) ? null : def;
        }

        void UpdatePrinterText()
        {
            printerMenu.Text = string.IsNullOrEmpty(settings.Printer) ? "Printer: pick one" : "Printer: " + settings.Printer;
        }

        void BuildPrinterMenu()
        {
            // The list is cleared and rebuilt on every call: a disabled header, one item per
            // printer with the current choice ticked and the Windows default labelled, then the
            // options.
            var items = printerMenu.DropDownItems;
            items.Clear();
            items.Add(new ToolStripMenuItem("Print bills and kitchen slips on:") { Enabled = false });
            string def = DefaultPrinter();
            var printers = Printers();
            foreach (string name in printers)
            {
                // Each click handler passes the name of its own item.
                string chosen = name;
                var item = new ToolStripMenuItem(name + (name == def ? "   (Windows default)" : "")) { Checked = name == settings.Printer };
                item.Click += (sender, e) => ChoosePrinter(chosen);
                items.Add(item);
            }
            if (printers.Count == 0)
                items.Add(new ToolStripMenuItem("No printers yet. Plug the printer in and install its driver.") { Enabled = false });

            items.Add(new ToolStripSeparator());
            // Disabled while no printer is chosen. The test page goes through the same queue as
            // dashboard bills and shows the Direct setting as it was at click time.
            var test = new ToolStripMenuItem("Print a test page") { Enabled = !string.IsNullOrEmpty(settings.Printer) };
            test.Click += (sender, e) => { if (queue != null) queue.Add(TestPage(settings.Printer, settings.Direct)); };
            items.Add(test);
            items.Add(new ToolStripSeparator());
            var direct = new ToolStripMenuItem("Send printer commands directly (ESC/POS)")
            {
                Checked = settings.Direct,
                ToolTipText = "Receipt printers only: darker text, faster, and the paper can be cut. If a bill comes out as strange symbols, switch this off."
            };
            direct.Click += (sender, e) =>
            {
                // Only the setting is flipped here; the Cut item's enabled state follows because
                // the menu is rebuilt on the next open.
                settings.Direct = !settings.Direct;
                settings.Save();
                SetStatus(settings.Direct ? "Bills now go straight to the printer as printer commands. Print a test page to check."
                    : "Bills now print through the printer's Windows driver.", false);
            };
            items.Add(direct);
            var cut = new ToolStripMenuItem("Cut the paper after each bill") { Checked = settings.Cut, Enabled = settings.Direct, ToolTipText = "For printers with a cutter (direct printing only)." };
            cut.Click += (sender, e) => { settings.Cut = !settings.Cut; settings.Save(); };
            items.Add(cut);
            items.Add(new ToolStripSeparator());
            var setup = new ToolStripMenuItem("Windows printer settings…");
            // The ms-settings scheme opens the Windows printer settings page.
            setup.Click += (sender, e) => OpenOutsideSettings("ms-settings:printers");
            items.Add(setup);
        }

        /// <summary>
        /// Saves the choice, updates the menu text, and re-injects the config with the new name
        /// into both windows. Then it pumps the queue so it can act on the new choice.
        /// </summary>
        void ChoosePrinter(string name)
        {
            settings.Printer = name;
            settings.Save();
            UpdatePrinterText();
            RefreshShim();
            SetStatus("Ready: bills print on " + name, false);
            if (queue != null) queue.Pump();
        }

        // The next bill string carries the new printer name (the shim reads it per page).
        async void RefreshShim()
        {
            // Errors are swallowed because this is async void and runs from a menu click.
            try
            {
                await InstallShimAsync();
                if (background != null) await background.RefreshShimAsync();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Unlike OpenOutside there is no scheme filter; here it is only given the fixed settings
        /// address.
        /// </summary>
        static void OpenOutsideSettings(string uri)
        {
            try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
            catch (Exception) { }
        }

        void BuildAppMenu()
        {
            // Built once; the checkbox states come from settings now and are kept in step
            // afterwards by CheckOnClick.
            var items = appMenu.DropDownItems;
            // The F5 label is display only; the key itself is handled in OnKeyDown.
            var reload = new ToolStripMenuItem("Reload the page") { ShortcutKeyDisplayString = "F5" };
            reload.Click += (sender, e) => { if (web.CoreWebView2 != null) web.Reload(); };
            items.Add(reload);
            var back = new ToolStripMenuItem("Back") { ShortcutKeyDisplayString = "Alt+Left" };
            back.Click += (sender, e) => { if (web.CoreWebView2 != null && web.CanGoBack) web.GoBack(); };
            items.Add(back);
            var open = new ToolStripMenuItem("Open this page in the browser");
            // Goes through OpenOutside, so its scheme filter applies here too.
            open.Click += (sender, e) => { if (web.Source != null) OpenOutside(web.Source.AbsoluteUri); };
            items.Add(open);
            items.Add(new ToolStripSeparator());
            var autoStart = new ToolStripMenuItem("Open when Windows starts") { Checked = settings.AutoStart, CheckOnClick = true };
            autoStart.Click += (sender, e) =>
            {
                // Asks for auto-start only while the installed executable exists; otherwise it
                // passes false.
                settings.AutoStart = autoStart.Checked;
                settings.Save();
                Install.SetAutoStart(settings.AutoStart && File.Exists(Program.InstallExe));
            };
            items.Add(autoStart);
            var awake = new ToolStripMenuItem("Keep this computer awake") { Checked = settings.KeepAwake, CheckOnClick = true,
                ToolTipText = "A computer that goes to sleep can't print. The screen can still switch off." };
            awake.Click += (sender, e) => { settings.KeepAwake = awake.Checked; settings.Save(); KeepAwake(settings.KeepAwake); };
            items.Add(awake);
            items.Add(new ToolStripSeparator());
            var about = new ToolStripMenuItem("About MelvaRel");
            // The text also names the shop being printed for, the runtime version and the data
            // folder.
            about.Click += (sender, e) => MessageBox.Show(this,
                "MelvaRel 1.1.0\n\nYour Wellano dashboard, printing bills and kitchen slips straight to the receipt printer with no print box.\n\n" +
                "Once someone has signed in here, bills and kitchen slips keep printing while the app runs, even after everyone signs out" +
                (string.IsNullOrEmpty(settings.PrinterShop) ? "" : " (now printing for " + settings.PrinterShop + ")") + ".\n\n" +
                "In the dashboard's Printer settings, keep “This device's printer” picked. " +
                "This app sends those bills to the printer chosen under “Printer” here.\n\n" +
                "Microsoft Edge WebView2 " + (runtime ?? "?") + "\nSettings: " + Program.DataDir,
                "About MelvaRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
            items.Add(about);
            var quit = new ToolStripMenuItem("Quit MelvaRel");
            quit.Click += (sender, e) => Quit();
            items.Add(quit);
        }

        // ---------------------------------------------------------------- window & life

        void PlaceWindow()
        {
            // Saved bounds are reused only if they are at least 400 by 300 and overlap some
            // screen's working area, so a window on a monitor that is gone is not restored off
            // screen.
            var screen = Screen.PrimaryScreen.WorkingArea;
            if (settings.Width >= 400 && settings.Height >= 300)
            {
                var wanted = new Rectangle(settings.X, settings.Y, settings.Width, settings.Height);
                foreach (Screen s in Screen.AllScreens)
                    if (s.WorkingArea.IntersectsWith(wanted))
                    {
                        StartPosition = FormStartPosition.Manual;
                        Bounds = wanted;
                        if (settings.Maximized) WindowState = FormWindowState.Maximized;
                        return;
                    }
            }
            StartPosition = FormStartPosition.CenterScreen;
            // Fallback size is 90% of the primary working area, capped at 1366 by 900. For a 1920
            // by 1040 area that gives 1366 by 900; a first run, where Width is 0, opens maximized.
            Size = new Size(Math.Min(1366, screen.Width * 9 / 10), Math.Min(900, screen.Height * 9 / 10));
            if (settings.Width == 0) WindowState = FormWindowState.Maximized;
        }

        void RememberWindow()
        {
            // RestoreBounds is used when maximized or minimized, so the normal size is saved, not
            // the full-screen one.
            Rectangle b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            settings.X = b.X; settings.Y = b.Y; settings.Width = b.Width; settings.Height = b.Height;
            settings.Maximized = WindowState == FormWindowState.Maximized;
        }

        void ShowFromTray()
        {
            if (!Visible) Show();
            // A minimized window is restored to the state saved at the last hide.
            if (WindowState == FormWindowState.Minimized) WindowState = settings.Maximized ? FormWindowState.Maximized : FormWindowState.Normal;
            Activate();
        }

        void Quit()
        {
            // Set before Close, so OnFormClosing takes the real exit path.
            quitting = true;
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user close (the X button or Alt+F4) only hides the window and saves its bounds.
            // Any other close reason, such as Windows shutting down, falls through to a real exit.
            if (!quitting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                RememberWindow();
                settings.Save();
                Hide();
                // The hint balloon is shown once per settings file.
                if (!settings.TrayHintShown)
                {
                    settings.TrayHintShown = true;
                    settings.Save();
                    tray.ShowBalloonTip(15000, "MelvaRel is still on",
                        "Bills keep printing in the background. To close it completely, right-click the Wellano icon next to the clock and pick Quit.", ToolTipIcon.Info);
                }
                return;
            }
            // A real exit saves the window, removes the tray icon so no dead icon lingers, and
            // drops the keep-awake request.
            RememberWindow();
            settings.Save();
            tray.Visible = false;
            KeepAwake(false);
            base.OnFormClosing(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // KeyPreview, set in the constructor, lets the form see F5 first.
            if (e.KeyCode == Keys.F5 && web.CoreWebView2 != null) { web.Reload(); e.Handled = true; }
            base.OnKeyDown(e);
        }

        void SetStatus(string text, bool problem)
        {
            // Long text is cut to 117 characters plus an ellipsis, and the full text goes in the
            // tooltip. The tray text is kept within the 63-character limit of the .NET Framework
            // NotifyIcon: a 70-character string becomes its first 60 characters plus "…".
            status.Text = text.Length > 120 ? text.Substring(0, 117) + "…" : text;
            status.ToolTipText = text;
            status.ForeColor = problem ? Red : Green;
            tray.Text = ("MelvaRel: " + text).Length > 63 ? ("MelvaRel: " + text).Substring(0, 60) + "…" : "MelvaRel: " + text;
        }

        // Another process can ask this window to show itself or to quit.
        void WatchSignals()
        {
            // The names come from Program. AutoReset means each Set wakes the thread exactly once.
            showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, Program.ShowEvent);
            quitSignal = new EventWaitHandle(false, EventResetMode.AutoReset, Program.QuitEvent);
            // A background thread, so it does not keep the process alive. It stops after a quit
            // signal, or when BeginInvoke throws because the form is gone.
            new Thread(() =>
            {
                var handles = new WaitHandle[] { showSignal, quitSignal };
                while (true)
                {
                    int which = WaitHandle.WaitAny(handles);
                    try
                    {
                        if (!IsHandleCreated) continue;
                        if (which == 0) BeginInvoke((Action)ShowFromTray);
                        else { BeginInvoke((Action)Quit); break; }
                    }
                    catch (Exception) { break; }
                }
            }) { IsBackground = true }.Start();
        }

        static void KeepAwake(bool on)
        {
            // With the continuous flag, the request lasts until this thread sends the bare
            // continuous flag, as OnFormClosing does by passing false.
            SetThreadExecutionState(on ? 0x80000001 : 0x80000000);   // never sleep, but let the screen turn off
        }

        // ---------------------------------------------------------------- test page

        static string TestPage(string printer, bool direct)
        {
            // A 58 mm (48 mm printable) page: text printers lay it out in 32 columns, so this is
            // a row of repeats and the exact column the total sits in, for checking the paper width.
            var lines = new List<KeyValuePair<string, string>>();
            // Pads a string to the middle of 32 columns: "Printer test" has 12 characters, so it
            // gets (32 - 12) / 2 = 10 leading spaces. Longer strings get no padding.
            Func<string, string> centre = s => new string(' ', Math.Max(0, (32 - s.Length) / 2)) + s;
            // The first value is the div's CSS classes: "b" bold, "big" double size, "tall"
            // stretched vertically.
            Action<string, string> add = (cls, s) => lines.Add(new KeyValuePair<string, string>(cls, s));
            add("b big", "  MelvaRel");
            add("b", centre("Printer test"));
            // Anything outside printable ASCII becomes "?", then the name is cut to 32 characters
            // so it fits one line.
            string name = Regex.Replace(printer ?? "", @"[^\x20-\x7e]", "?");
            add("", centre(name.Length > 32 ? name.Substring(0, 32) : name));
            add("", centre(DateTime.Now.ToString("d MMM yyyy, h:mm tt", CultureInfo.InvariantCulture)));
            add("", new string('-', 32));
            // A 32-digit ruler: it fits one line exactly only when the paper width matches.
            add("", "12345678901234567890123456789012");
            add("", "If the numbers above fill one");
            add("", "line exactly, 58 mm paper is");
            add("", "right.");
            add("", new string('-', 32));
            add("", direct ? "Sent as printer commands" : "Printed through the driver");
            // Tall line laid out at full 32-column width, like a bill total.
            add("b tall", "TOTAL (Rs.)               120.00");
            add("", new string('-', 32));
            add("", "Bills from the dashboard print");
            add("", "here by themselves, with no");
            add("", "print box.");

            var sb = new StringBuilder();
            sb.Append("<!doctype html><html><head><meta charset=\"utf-8\"><title>Bill</title><style>\n");
            sb.Append("@page { margin: 0 }\n");
            sb.Append("html, body { margin: 0; background: #fff; color: #000; -webkit-print-color-adjust: exact; print-color-adjust: exact }\n");
            // The font size is derived so 32 monospace characters fill 48 mm: 48 / 32 = 1.5 mm per
            // character, and with a glyph about 0.6 em wide that gives 1.5 / 0.6 = 2.5 mm.
            sb.Append("body { width: 48mm; padding: 3mm 5mm; font: 700 calc(48mm / 32 / 0.6) / 1.25 \"Droid Sans Mono\", \"Roboto Mono\", \"DejaVu Sans Mono\", Menlo, Consolas, monospace; -webkit-text-stroke: 0.04mm #000 }\n");
            sb.Append("div { white-space: pre; overflow: hidden }\n.b { font-weight: 900 }\n.big { font-size: 2em; line-height: 1.15 }\n");
            // A transform does not change layout, so the fixed height reserves room for the
            // doubled line.
            sb.Append(".tall { transform: scale(1, 2); transform-origin: 0 0; height: 2.5em }\n");
            sb.Append("</style></head><body>");
            foreach (var line in lines)
            {
                string encoded = WebUtility.HtmlEncode(line.Value);
                // Class names come from the fixed strings above and go in unencoded. Empty lines
                // get a non-breaking space so the div keeps its line height.
                sb.Append(line.Key.Length > 0 ? "<div class=\"" + line.Key + "\">" : "<div>");
                sb.Append(encoded.Length > 0 ? encoded : "&nbsp;").Append("</div>");
            }
            // A blank line at the end leaves paper below the last text.
            sb.Append("<div style=\"height:1.25em\"></div></body></html>");
            return sb.ToString();
        }
    }
}
