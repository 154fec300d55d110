// Stand-in for Microsoft.Web.WebView2.Core, the WebView2 runtime's managed API, so that
// MelvaRel runs under Mono on Linux, where there is no WebView2 runtime. It declares only
// what MelvaRel.exe references. No page is fetched and no page script runs: so it never
// raises WebMessageReceived, DocumentTitleChanged, PermissionRequested, NewWindowRequested
// or ProcessFailed. PrintAsync hands the markup it holds to the printer through CUPS.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

[assembly: AssemblyVersion("1.0.2903.40")]

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PrintStatus { Succeeded = 0, PrinterUnavailable = 1, OtherError = 2 }

    public enum CoreWebView2PermissionState { Default = 0, Allow = 1, Deny = 2 }

    public enum CoreWebView2PermissionKind
    {
        UnknownPermission = 0, Microphone = 1, Camera = 2, Geolocation = 3, Notifications = 4, OtherSensors = 5,
        ClipboardRead = 6, MultipleAutomaticDownloads = 7, FileReadWrite = 8, Autoplay = 9, LocalFonts = 10,
        MidiSystemExclusiveMessages = 11, WindowManagement = 12
    }

    public enum CoreWebView2ProcessFailedKind
    {
        BrowserProcessExited = 0, RenderProcessExited = 1, RenderProcessUnresponsive = 2, FrameRenderProcessExited = 3,
        UtilityProcessExited = 4, SandboxHelperProcessExited = 5, GpuProcessExited = 6, PpapiPluginProcessExited = 7,
        PpapiBrokerProcessExited = 8, UnknownProcessExited = 9
    }

    public class WebView2RuntimeNotFoundException : Exception
    {
    }

    public class CoreWebView2CustomSchemeRegistration
    {
    }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null,
            string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false,
            List<CoreWebView2CustomSchemeRegistration> customSchemeRegistrations = null)
        {
        }
    }

    public class CoreWebView2Environment
    {
        internal CoreWebView2Environment()
        {
        }

        /// <summary>
        /// Does nothing here, while the real method sets the folder that WebView2Loader.dll is
        /// loaded from.
        /// </summary>
        public static void SetLoaderDllFolderPath(string folderPath)
        {
        }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null,
            CoreWebView2EnvironmentOptions environmentOptions = null)
        {
            return typeof(CoreWebView2Environment).Assembly.GetName().Version + " (stand-in)";
        }

        /// <summary>
        /// Only creates the user data folder here and ignores the other arguments, while the real
        /// method starts a browser process.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2PrintSettings CreatePrintSettings()
        {
            return new CoreWebView2PrintSettings();
        }
    }

    public class CoreWebView2Settings
    {
        internal CoreWebView2Settings()
        {
            UserAgent = "Mozilla/5.0 (X11; Linux x86_64) WebView2-stand-in/1.0.2903.40";
        }

        public string UserAgent { get; set; }
        public bool AreDefaultScriptDialogsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
    }

    public class CoreWebView2PrintSettings
    {
        internal CoreWebView2PrintSettings()
        {
        }

        public string PrinterName { get; set; }
        public bool ShouldPrintHeaderAndFooter { get; set; }
        public double MarginTop { get; set; }
        public double MarginBottom { get; set; }
        public double MarginLeft { get; set; }
        public double MarginRight { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }

        public string Uri { get; private set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
    }

    public class CoreWebView2SourceChangedEventArgs : EventArgs
    {
    }

    // Never raised here (no page script runs); declared for MelvaRel's handlers.
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; private set; }
        public string WebMessageAsJson { get; private set; }
        public string TryGetWebMessageAsString() { return WebMessageAsJson; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; private set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; private set; }
        public string Uri { get; private set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; private set; }
    }

    public class CoreWebView2
    {
        private readonly Dictionary<string, string> scripts = new Dictionary<string, string>();
        private int nextScript;
        private string markup;

        internal CoreWebView2()
        {
            Settings = new CoreWebView2Settings();
            Source = "about:blank";
        }

#pragma warning disable 67
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
#pragma warning restore 67
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public CoreWebView2Settings Settings { get; private set; }
        public string Source { get; private set; }
        public string DocumentTitle { get { return ""; } }

        public void Navigate(string uri)
        {
            Go(uri, null);
        }

        public void NavigateToString(string htmlContent)
        {
            Go("about:blank", htmlContent);
        }

        /// <summary>
        /// Raises its events synchronously inside Navigate and NavigateToString, while the real
        /// control raises them later, once the navigation runs.
        /// </summary>
        private void Go(string uri, string html)
        {
            CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs(uri);
            if (NavigationStarting != null) NavigationStarting(this, starting);
            if (starting.Cancel) return;
            Source = uri;
            markup = html;
            if (SourceChanged != null) SourceChanged(this, new CoreWebView2SourceChangedEventArgs());
            if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs());
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            string id = (++nextScript).ToString();
            scripts[id] = javaScript;
            return Task.FromResult(id);
        }

        public void RemoveScriptToExecuteOnDocumentCreated(string id)
        {
            scripts.Remove(id);
        }

        // The markup it holds (or, for an address, the address) as a raw job to the CUPS queue.
        public Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings printSettings)
        {
            // Ignores the margin and header settings and sends the unrendered text, while the real
            // method lays out the page and prints through the driver.
            string name = printSettings.PrinterName, text = markup ?? Source;
            return Task.Run(() =>
            {
                if (Run("lpstat", "-p \"" + name + "\"", null) != 0) return CoreWebView2PrintStatus.PrinterUnavailable;
                return Run("lp", "-s -d \"" + name + "\" -o raw", text) == 0
                    ? CoreWebView2PrintStatus.Succeeded : CoreWebView2PrintStatus.OtherError;
            });
        }

        private static int Run(string command, string arguments, string input)
        {
            ProcessStartInfo start = new ProcessStartInfo(command, arguments)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            try
            {
                using (Process process = Process.Start(start))
                {
                    if (input != null) process.StandardInput.Write(input);
                    process.StandardInput.Close();
                    process.StandardOutput.ReadToEnd();
                    process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
            catch (Exception) { return -1; }
        }
    }
}
