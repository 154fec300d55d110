/*
 * Installs the running executable per user into the program's install folder, then creates desktop
 * and Start-menu shortcuts, writes an Apps & features entry under the current user's uninstall
 * key, and registers startup through the Run key. CopySelf must copy the exe first, because the
 * shortcuts, Run value and uninstall entry all point at the copied file, and its size is read from
 * it. Uninstall reverses those steps after signalling the running instance to quit. It then
 * launches a hidden cmd.exe that waits and deletes both the install and data folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MelvaRel
{
    /// <summary>
    /// Per-user install — no elevation. Copies itself to the install folder,
    /// adds shortcuts, registers for startup and Apps &amp; features,
    /// and uninstalls cleanly.
    /// </summary>
    internal static class Install
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MelvaRel";
        private const string RunName = "MelvaRel";

        private static string DesktopLink
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "MelvaRel.lnk"); }
        }

        private static string MenuLink
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "MelvaRel.lnk"); }
        }

        public static bool CopySelf()
        {
            try
            {
                Directory.CreateDirectory(Program.InstallDir);
                Exception last = null;
                // Retries up to 30 times, 500 ms apart (about 15 seconds), because the target exe
                // may still be locked by an instance that is shutting down; only IO and access
                // errors are retried, while any other error goes straight to the outer catch.
                for (int i = 0; i < 30; i++)
                {
                    try
                    {
                        File.Copy(Application.ExecutablePath, Program.InstallExe, true);
                        // Clearing the error marks success, so the check below does not rethrow a
                        // failure from an earlier attempt.
                        last = null;
                        break;
                    }
                    catch (IOException e) { last = e; Thread.Sleep(500); }
                    catch (UnauthorizedAccessException e) { last = e; Thread.Sleep(500); }
                }
                // After 30 failed attempts the last error is rethrown, so the warning shows its
                // real message.
                if (last != null) throw last;
                Shortcut(DesktopLink);
                Shortcut(MenuLink);
                // Must follow the copy, since EstimatedSize reads the installed file's length.
                RegisterUninstall();
                AppSettings cfg = AppSettings.Load();
                // Before any settings are saved, autostart is turned on by default; afterwards the
                // saved choice decides, though a false AutoStart leaves an existing Run value in
                // place here.
                if (!cfg.Configured || cfg.AutoStart) SetAutoStart(true);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("MelvaRel couldn't install itself, so it will run from here this time.\n\n" + ex.Message,
                    "MelvaRel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // False tells the caller to keep running from the current location.
                return false;
            }
        }

        public static void SetAutoStart(bool on)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    // The path is quoted so a folder containing spaces is read as one command;
                    // deleting with false does not throw when the value is already absent.
                    if (on) k.SetValue(RunName, "\"" + Program.InstallExe + "\"");
                    else k.DeleteValue(RunName, false);
                }
            }
            catch (Exception) { }
        }

        private static void RegisterUninstall()
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                k.SetValue("DisplayName", "MelvaRel");
                k.SetValue("DisplayVersion", "1.1.0");
                k.SetValue("Publisher", "Wellano");
                k.SetValue("DisplayIcon", Program.InstallExe + ",0");
                k.SetValue("InstallLocation", Program.InstallDir);
                k.SetValue("UninstallString", "\"" + Program.InstallExe + "\" --uninstall");
                k.SetValue("URLInfoAbout", "https://wellano.com");
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // Size in kilobytes, e.g. 2,500,000 bytes / 1024 = 2441; Math.Max keeps a file
                // under 1 KB from reporting 0.
                long kb = new FileInfo(Program.InstallExe).Length / 1024;
                k.SetValue("EstimatedSize", (int)Math.Max(1, kb), RegistryValueKind.DWord);
            }
        }

        // Writes a .lnk through WScript.Shell, without a COM reference.
        private static void Shortcut(string path)
        {
            object shell = null, link = null;
            try
            {
                // Late binding by ProgID reaches the shell's shortcut object without a
                // compile-time interop reference.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                shell = Activator.CreateInstance(t);
                link = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
                Type lt = link.GetType();
                lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { Program.InstallExe });
                lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Program.InstallDir });
                lt.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { Program.InstallExe + ",0" });
                lt.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { "Wellano dashboard with bill printing" });
                lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            }
            catch (Exception) { }
            finally
            {
                // Releases both COM objects even when a step failed; errors are swallowed, so a
                // missing shortcut never fails the install.
                if (link != null) Marshal.FinalReleaseComObject(link);
                if (shell != null) Marshal.FinalReleaseComObject(shell);
            }
        }

        public static void Uninstall()
        {
            if (MessageBox.Show("Remove MelvaRel from this computer? Bills will stop printing here.\n\nThe café's data stays safe online.",
                    "MelvaRel", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            // Asks a running instance to quit and gives it time to exit before its startup entry
            // and shortcuts are removed.
            Program.Signal(Program.QuitEvent);
            Thread.Sleep(1500);
            SetAutoStart(false);
            TryDelete(DesktopLink);
            TryDelete(MenuLink);
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch (Exception) { }
            MessageBox.Show("MelvaRel has been removed.", "MelvaRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The install folder may still hold this running exe — clean up after we exit.
            const string cleanup = "/c ping 127.0.0.1 -n 4 > nul & rmdir /s /q \"{0}\" & rmdir /s /q \"{1}\"";
            try
            {
                // Pinging localhost four times delays about three seconds, letting this process
                // exit and release its exe before rmdir removes the install folder and the local
                // data folder.
                Process.Start(new ProcessStartInfo("cmd.exe", string.Format(cleanup, Program.InstallDir, Program.DataDir))
                { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
            }
            catch (Exception) { }
        }

        private static void TryDelete(string path)
        {
            // Missing files are skipped and failures ignored, so uninstall continues.
            try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { }
        }
    }
}
