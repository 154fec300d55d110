/*
 * Keeps one hidden WebView2 on a page URL and reports its health to MainForm. StartAsync builds
 * the view only on its first call, wiring handlers and the form's shim before the 30-second
 * watchdog starts; every call stores the URL and navigates. Heard marks the page alive, and the
 * watchdog reloads while nothing has been heard for 90 seconds.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MelvaRel
{
    /// <summary>
    /// A hidden WebView2 on the dashboard URL that keeps receiving print jobs while
    /// the app sits in the tray. When it goes quiet — a crashed renderer, a lost
    /// network — the watchdog reloads it.
    /// </summary>
    internal sealed class BackgroundPrinter
    {
        private readonly MainForm form;
        private readonly CoreWebView2Environment env;
        private readonly Timer watchdog = new Timer { Interval = 30000 };
        private HiddenHost host;
        private WebView2 view;
        private string url;
        /// <summary>
        /// MinValue leaves Alive false until Heard is first called.
        /// </summary>
        private DateTime lastAlive = DateTime.MinValue;
        private DateTime loadedAt = DateTime.MinValue;
        private int retries;

        public BackgroundPrinter(MainForm form, CoreWebView2Environment env)
        {
            this.form = form;
            this.env = env;
            watchdog.Tick += delegate { Check(); };
        }

        public bool Alive { get { return DateTime.Now - lastAlive < TimeSpan.FromSeconds(90); } }
        public string Url { get { return url; } }

        public async Task StartAsync(string pageUrl)
        {
            url = pageUrl;
            if (view == null)
            {
                host = new HiddenHost { Text = "MelvaRel background printing" };
                view = new WebView2 { Dock = DockStyle.Fill };
                host.Controls.Add(view);
                host.Show();
                await view.EnsureCoreWebView2Async(env);
                CoreWebView2 core = view.CoreWebView2;
                core.Settings.UserAgent = core.Settings.UserAgent + " MelvaRel/1.1.0 (Windows)";
                core.Settings.AreDefaultScriptDialogsEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.WebMessageReceived += delegate(object s, CoreWebView2WebMessageReceivedEventArgs e) { form.HandleMessage(e, true); };
                core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
                {
                    Uri uri;
                    // Cancels unparsable or relative URIs and any that the form's Allowed check
                    // rejects, except about: and data: pages.
                    if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) ||
                        (!form.Allowed(uri) && uri.Scheme != "about" && uri.Scheme != "data")) e.Cancel = true;
                };
                // Marking popups handled without supplying a window suppresses them.
                core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
                // A crashed renderer reloads at once instead of waiting for the watchdog.
                core.ProcessFailed += delegate { Reload(); };
                // The shim is added before the watchdog starts and before the first Reload, so the
                // first navigation already has it.
                await form.AddShimAsync(core);
                watchdog.Start();
            }
            Reload();
        }

        public void Heard() { lastAlive = DateTime.Now; retries = 0; }

        public async Task RefreshShimAsync()
        {
            if (view != null && view.CoreWebView2 != null) await form.AddShimAsync(view.CoreWebView2);
            Reload();
        }

        private void Reload()
        {
            if (view == null || view.CoreWebView2 == null || String.IsNullOrEmpty(url)) return;
            // Stamped before navigating, even if Navigate throws, so Check grants each attempt a
            // full minute.
            loadedAt = DateTime.Now;
            try { view.CoreWebView2.Navigate(url); } catch (Exception) { }
        }

        private void Check()
        {
            // Example: loaded at t=0 and never heard from, the 30 s tick is inside the grace
            // period, the 60 s tick reloads with retries 1, and the cycle repeats about every
            // minute.
            if (Alive || DateTime.Now - loadedAt < TimeSpan.FromSeconds(60)) return;
            retries++;
            form.BackgroundTrouble(retries);
            Reload();
        }
    }
}
