/*
 * Keeps bills as HTML strings in a first-in, first-out queue and prints them through Pump, which
 * Add calls after each enqueue. For every bill, Pump reads the printer name and the Direct and Cut
 * choices from the MainForm. In direct mode it turns the HTML into ESC/POS bytes with EscPos on a
 * worker thread and writes them as a RAW spooler job. Otherwise it loads the HTML into the hidden
 * WebView2 and prints through the driver. StartAsync has to finish before any driver print,
 * because DriverAsync uses view.CoreWebView2. A bill leaves the queue only after it printed, and
 * the first failure stops the loop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MelvaRel
{
    /// <summary>
    /// Prints bills one at a time, in the order they came, on the printer picked at that
    /// moment: as ESC/POS commands straight to the spooler, or through the printer's driver
    /// from a hidden WebView2. A bill that failed stays first and is tried again.
    /// </summary>
    internal sealed class PrintQueue
    {
        private readonly MainForm form;
        private readonly CoreWebView2Environment env;
        /// <summary>
        /// The head is the bill being printed or the one that last failed; later bills wait behind
        /// it.
        /// </summary>
        private readonly Queue<string> bills = new Queue<string>();
        private HiddenHost host;
        private WebView2 view;
        /// <summary>
        /// Guards against re-entry: an Add made while Pump is awaiting calls Pump, which returns at
        /// once, and the running loop then picks up the new bill.
        /// </summary>
        private bool busy;

        public PrintQueue(MainForm form, CoreWebView2Environment env)
        {
            this.form = form;
            this.env = env;
        }

        /// <summary>
        /// The host is shown off-screen so the WebView2 can be created; until the await completes,
        /// view.CoreWebView2 is null and a driver print would fail.
        /// </summary>
        public async Task StartAsync()
        {
            host = new HiddenHost { Text = "MelvaRel printing" };
            view = new WebView2 { Dock = DockStyle.Fill };
            host.Controls.Add(view);
            host.Show();
            await view.EnsureCoreWebView2Async(env);
        }

        public void Add(string html)
        {
            bills.Enqueue(html);
            Pump();
        }

        public async void Pump()
        {
            if (busy) return;
            busy = true;
            try
            {
                while (bills.Count > 0)
                {
                    // Printer, Direct and Cut are read again for each bill, so a change between
                    // bills applies from the next one.
                    string printer = form.PrinterName;
                    if (String.IsNullOrEmpty(printer))
                    {
                        form.AskForPrinter();
                        return;
                    }
                    // Peek rather than Dequeue, so a failed bill stays first for the next attempt.
                    string html = bills.Peek();
                    form.Printing();
                    string problem;
                    try
                    {
                        if (form.Direct)
                        {
                            // Cut is read here, before Task.Run, so the worker thread only gets a
                            // captured bool and not the form.
                            bool cut = form.Cut;
                            // The conversion and the blocking spooler calls run on a thread-pool
                            // thread; any exception from them is turned into the problem text by
                            // the catch below.
                            problem = await Task.Run(() => Raw(printer, EscPos.FromHtml(html, cut)));
                        }
                        else problem = await DriverAsync(printer, html);
                    }
                    catch (Exception ex) { problem = ex.Message; }
                    // problem is null on success.
                    form.Printed(printer, problem);
                    if (problem != null)
                    {
                        // The count includes the bill that just failed, so with three queued the
                        // note says "3 bills wait".
                        form.Note("Printer problem: " + problem + ". " + (bills.Count == 1 ? "1 bill waits" : bills.Count + " bills wait") +
                            " and will print with the next bill, or when you pick a printer.");
                        return;
                    }
                    // Removed only here, after a null problem.
                    bills.Dequeue();
                }
            }
            finally { busy = false; }
        }

        // Through the printer's Windows driver, with no print box.
        private async Task<string> DriverAsync(string printer, string html)
        {
            // The completion source is set by the first NavigationCompleted after subscribing,
            // whether or not that navigation succeeded. The finally unhooks the handler so later
            // navigations cannot reach this call.
            CoreWebView2 core = view.CoreWebView2;
            TaskCompletionSource<bool> loaded = new TaskCompletionSource<bool>();
            EventHandler<CoreWebView2NavigationCompletedEventArgs> done = delegate { loaded.TrySetResult(true); };
            core.NavigationCompleted += done;
            try
            {
                core.NavigateToString(html);
                await loaded.Task;
            }
            finally { core.NavigationCompleted -= done; }
            // Prints with no dialog, no header or footer and zero margins, on the printer named
            // for this bill.
            CoreWebView2PrintSettings print = env.CreatePrintSettings();
            print.PrinterName = printer;
            print.ShouldPrintHeaderAndFooter = false;
            print.MarginTop = print.MarginBottom = print.MarginLeft = print.MarginRight = 0;
            CoreWebView2PrintStatus status = await core.PrintAsync(print);
            if (status == CoreWebView2PrintStatus.Succeeded) return null;
            // Any other status, such as OtherError, gives the general message.
            return status == CoreWebView2PrintStatus.PrinterUnavailable ? printer + " isn't available" : "the printer didn't take the bill";
        }

        // ESC/POS bytes as a RAW job through the Windows spooler.
        private static string Raw(string printer, byte[] bytes)
        {
            // Each failing winspool call returns the system's text for the last Win32 error. The
            // nested finallys close the document and the printer in reverse order of opening.
            IntPtr handle;
            if (!OpenPrinter(printer, out handle, IntPtr.Zero)) return Problem();
            try
            {
                DocInfo doc = new DocInfo { Name = "MelvaRel bill", DataType = "RAW" };
                // Level 1 means the DocInfo layout below; a return of 0 means no job was started.
                if (StartDocPrinter(handle, 1, doc) == 0) return Problem();
                try
                {
                    if (!StartPagePrinter(handle)) return Problem();
                    int written;
                    bool ok = WritePrinter(handle, bytes, bytes.Length, out written);
                    // A write that reports success but took fewer bytes than given also counts as
                    // a problem.
                    string problem = ok && written == bytes.Length ? null : Problem();
                    // The page is ended after the write, whether or not the write succeeded.
                    EndPagePrinter(handle);
                    return problem;
                }
                finally { EndDocPrinter(handle); }
            }
            finally { ClosePrinter(handle); }
        }

        /// <summary>
        /// Has to run directly after the failing call, before another call changes the last error;
        /// SetLastError on the imports keeps it available.
        /// </summary>
        private static string Problem()
        {
            return new Win32Exception(Marshal.GetLastWin32Error()).Message;
        }

        /// <summary>
        /// Field order and Unicode strings follow DOC_INFO_1: document name, output file and data
        /// type. OutputFile left null sends the job to the printer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class DocInfo
        {
            public string Name;
            public string OutputFile;
            public string DataType;
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
        private static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
        private static extern int StartDocPrinter(IntPtr handle, int level, [In] DocInfo doc);

        [DllImport("winspool.drv", SetLastError = true, ExactSpelling = true)]
        private static extern bool StartPagePrinter(IntPtr handle);

        [DllImport("winspool.drv", SetLastError = true, ExactSpelling = true)]
        private static extern bool WritePrinter(IntPtr handle, byte[] bytes, int count, out int written);

        [DllImport("winspool.drv", SetLastError = true, ExactSpelling = true)]
        private static extern bool EndPagePrinter(IntPtr handle);

        [DllImport("winspool.drv", SetLastError = true, ExactSpelling = true)]
        private static extern bool EndDocPrinter(IntPtr handle);

        [DllImport("winspool.drv", SetLastError = true, ExactSpelling = true)]
        private static extern bool ClosePrinter(IntPtr handle);
    }
}
