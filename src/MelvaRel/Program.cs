/*
 * Main hooks assembly resolution and then calls Run. Run parses the options, and --uninstall only
 * runs the uninstall. A copy not running from InstallExe signals any running copy to quit. It then
 * copies itself there and starts the installed exe with the same arguments; if the copy fails, it
 * carries on from where it is. A named mutex lets the first copy in the session go on, while later
 * copies set the show event and exit. The first copy writes the WebView2 DLLs from its resources
 * into LibDir and runs MainForm. After the window closes, it starts itself again if
 * RestartRequested was set.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace MelvaRel
{
    /// <summary>
    /// The start: installs itself per user, lets one copy run, writes the embedded
    /// WebView2 parts where they load from, and opens the main window.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Names in the Local namespace are per session; the running copy creates these events and
        /// Signal only sets them.
        /// </summary>
        public const string ShowEvent = @"Local\MelvaRel.Show";
        public const string QuitEvent = @"Local\MelvaRel.Quit";
        private const string RunningMutex = @"Local\MelvaRel.Running";

        /// <summary>
        /// Checked only after the message loop ends.
        /// </summary>
        public static bool RestartRequested;

        public static string DataDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelvaRel"); }
        }

        public static string InstallDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "MelvaRel"); }
        }

        public static string InstallExe { get { return Path.Combine(InstallDir, "MelvaRel.exe"); } }

        public static string LibDir { get { return Path.Combine(DataDir, "lib"); } }

        [STAThread]
        private static void Main(string[] args)
        {
            // Before Run is compiled: it reaches MainForm, and so the WebView2 types.
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
            Run(args);
        }

        /// <summary>
        /// NoInlining keeps Run, and with it the types it reaches, out of Main's compilation, so
        /// they are resolved only after the handler is hooked.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Run(string[] args)
        {
            Options opts = Options.Parse(args);
            if (opts.Uninstall)
            {
                Install.Uninstall();
                return;
            }
            // The full path is compared ignoring case, so a copy started from the install folder
            // by a differently cased path still counts as installed.
            if (!String.Equals(Path.GetFullPath(Application.ExecutablePath), InstallExe, StringComparison.OrdinalIgnoreCase))
            {
                Signal(QuitEvent);   // an older copy lets go of the installed exe
                if (Install.CopySelf())
                {
                    Start(InstallExe, args);
                    return;
                }
            }
            bool first;
            // first is false when another copy in this session already owns the mutex.
            using (Mutex running = new Mutex(true, RunningMutex, out first))
            {
                if (!first)
                {
                    Signal(ShowEvent);
                    return;
                }
                WriteLibs();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm(opts));
            }
            // After the using, so the mutex is released before the new copy starts and can take it
            // as the first.
            if (RestartRequested) Start(Application.ExecutablePath, args);
        }

        public static Stream Resource(string name)
        {
            return typeof(Program).Assembly.GetManifestResourceStream(name);
        }

        public static string ResourceText(string name)
        {
            using (StreamReader reader = new StreamReader(Resource(name))) return reader.ReadToEnd();
        }

        // Sets the named event when a running copy has it open; else does nothing.
        public static void Signal(string name)
        {
            try
            {
                EventWaitHandle handle;
                // TryOpenExisting gives false when no running copy created the event; any
                // exception is swallowed so signalling never stops startup.
                if (EventWaitHandle.TryOpenExisting(name, out handle))
                    using (handle) handle.Set();
            }
            catch (Exception) { }
        }

        private static void Start(string exe, string[] args)
        {
            // Each argument is wrapped in quotes with inner quotes escaped, so a b"c becomes "a
            // b\"c".
            string line = String.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\""));
            try { Process.Start(new ProcessStartInfo(exe, line) { UseShellExecute = false }); }
            catch (Exception) { }
        }

        // The loader for this process's architecture, and the managed parts that Resolve loads.
        private static void WriteLibs()
        {
            Architecture arch = RuntimeInformation.ProcessArchitecture;
            // Any architecture other than X86 or Arm64 gets the x64 loader.
            string platform = arch == Architecture.X86 ? "win-x86" : arch == Architecture.Arm64 ? "win-arm64" : "win-x64";
            try { Directory.CreateDirectory(LibDir); } catch (Exception) { }
            WriteLib(platform + ".WebView2Loader.dll", "WebView2Loader.dll");
            WriteLib("Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.Core.dll");
            WriteLib("Microsoft.Web.WebView2.WinForms.dll", "Microsoft.Web.WebView2.WinForms.dll");
        }

        private static void WriteLib(string resource, string file)
        {
            try
            {
                byte[] bytes;
                using (Stream stream = Resource(resource))
                using (MemoryStream ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    bytes = ms.ToArray();
                }
                string path = Path.Combine(LibDir, file);
                // A file is written only when it is missing or its bytes differ, so an unchanged
                // one is left alone.
                if (!File.Exists(path) || !File.ReadAllBytes(path).SequenceEqual(bytes)) File.WriteAllBytes(path, bytes);
            }
            catch (Exception) { }   // in use by a running copy: that one is the same
        }

        private static Assembly Resolve(object sender, ResolveEventArgs e)
        {
            // For "Microsoft.Web.WebView2.Core, Version=…" the short name gives
            // lib\Microsoft.Web.WebView2.Core.dll; other assemblies, or a missing file, return
            // null and resolution goes on as usual.
            string name = new AssemblyName(e.Name).Name;
            string path = Path.Combine(LibDir, name + ".dll");
            if (!name.StartsWith("Microsoft.Web.WebView2.", StringComparison.Ordinal) || !File.Exists(path)) return null;
            return Assembly.LoadFrom(path);
        }
    }
}
