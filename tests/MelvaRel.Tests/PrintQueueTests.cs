/*
 * Drives a PrintQueue on a real MainForm through CUPS. A bill added with no printer chosen waits
 * and shows the window. Bills sent to a removed printer stay queued, with later ones behind them.
 * Once the printer is back, both print in order. The menu strip's status text and the printer's
 * output file are the results checked.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MelvaRel.Tests
{
    // Through the spooler: needs the stand-ins of stubs/setup (CUPS, the printer backend,
    // Mono's dllmap) and a display, as the README's test command gives them.
    public class PrintQueueTests
    {
        private const string Printer = "MelvaRel-Test";
        private static readonly string Output = "/var/tmp/melvarel-printers/" + Printer;

        /// <summary>
        /// Runs lpadmin and waits for it to exit, so the printer exists or is gone before the next
        /// step; -p with -E adds and enables a queue on a melvarel: device, and -x deletes it.
        /// </summary>
        private static void Cups(string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo("lpadmin", args) { UseShellExecute = false })) p.WaitForExit();
        }

        /// <summary>
        /// Polls every 20 ms for up to 30 seconds, running DoEvents so work posted to the UI thread
        /// can finish, then fails if the condition still does not hold.
        /// </summary>
        private static void Until(Func<bool> done)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed < TimeSpan.FromSeconds(30))
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(done());
        }

        [Fact]
        public void BillsWaitForAPrinterStayWhenTheyFailAndPrintInOrder()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "melvarel-" + Guid.NewGuid()));
            Directory.CreateDirectory(Program.DataDir);
            File.WriteAllText(Path.Combine(Program.DataDir, "settings.json"), "{\"Configured\":true,\"Direct\":true,\"Zoom\":1}");
            // Removes output from an earlier run, so File.Exists passes only on what this run
            // prints.
            File.Delete(Output);
            Cups("-p " + Printer + " -E -v melvarel:/" + Printer);
            // With this context, continuations captured on the test thread run during the DoEvents
            // calls in Until.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            using (MainForm form = new MainForm(Options.Parse(new string[0])))
            {
                ToolStripItem status = form.MainMenuStrip.Items[2];
                PrintQueue queue = new PrintQueue(form, null);

                queue.Add("<body><div>one</div></body>");
                Assert.True(form.Visible);
                Assert.StartsWith("A bill is waiting", status.Text);

                ToolStripMenuItem printers = (ToolStripMenuItem)form.MainMenuStrip.Items[0];
                printers.ShowDropDown();
                // Opens the drop-down, then clicks the entry named after the test printer to
                // select it; deleting that printer right after makes the first print fail.
                printers.DropDownItems.Cast<ToolStripItem>().First(i => i.Text.StartsWith(Printer)).PerformClick();
                Cups("-x " + Printer);
                queue.Pump();
                Until(() => status.Text.StartsWith("Printer problem:"));
                queue.Add("<body><div>two</div></body>");
                Until(() => status.Text.Contains("2 bills wait"));
                Assert.False(File.Exists(Output));

                Cups("-p " + Printer + " -E -v melvarel:/" + Printer);
                queue.Pump();
                Until(() => status.Text.StartsWith("Printed on " + Printer));
                Until(() => File.Exists(Output) && File.ReadAllText(Output).Contains("two"));
                string printed = File.ReadAllText(Output);
                Assert.True(printed.IndexOf("one", StringComparison.Ordinal) < printed.IndexOf("two", StringComparison.Ordinal));
                // Each bill starts with ESC @, so exactly two segments beginning with @ means each
                // bill printed once.
                Assert.Equal(2, printed.Split('\x1b').Count(s => s.StartsWith("@")));
            }
            Cups("-x " + Printer);
        }
    }
}
