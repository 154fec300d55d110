// Stand-in for Microsoft.Web.WebView2.WinForms, the WebView2 control, so that MelvaRel runs
// under Mono on Linux: a plain panel that paints the address it shows. It declares only what
// MelvaRel.exe references; the page itself is never rendered.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

[assembly: AssemblyVersion("1.0.2903.40")]

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Panel
    {
        private readonly List<string> visited = new List<string>();
        private double zoom = 1.0;

        public event EventHandler<EventArgs> ZoomFactorChanged;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public double ZoomFactor
        {
            get { return zoom; }
            set
            {
                zoom = value;
                if (ZoomFactorChanged != null) ZoomFactorChanged(this, EventArgs.Empty);
                Invalidate();
            }
        }

        public Uri Source
        {
            get { return CoreWebView2 == null ? null : new Uri(CoreWebView2.Source); }
        }

        public bool CanGoBack { get { return visited.Count > 1; } }

        /// <summary>
        /// Here no browser is started and no runtime is needed; the real control throws
        /// WebView2RuntimeNotFoundException when none is installed.
        /// </summary>
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null) return;
            if (environment == null) environment = await CoreWebView2Environment.CreateAsync();
            CoreWebView2 core = (CoreWebView2)Activator.CreateInstance(typeof(CoreWebView2), true);
            core.SourceChanged += delegate
            {
                if (visited.Count == 0 || visited[visited.Count - 1] != core.Source) visited.Add(core.Source);
                Invalidate();
            };
            CoreWebView2 = core;
        }

        public void Reload()
        {
            if (CoreWebView2 != null) CoreWebView2.Navigate(CoreWebView2.Source);
        }

        public void GoBack()
        {
            if (!CanGoBack) return;
            visited.RemoveAt(visited.Count - 1);
            CoreWebView2.Navigate(visited[visited.Count - 1]);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            string text = CoreWebView2 == null ? "" : CoreWebView2.Source;
            using (Font font = new Font(Font.FontFamily, (float)(12 * zoom)))
                TextRenderer.DrawText(e.Graphics, text, font, ClientRectangle, Color.Black,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}
