using System.Drawing;
using System.Windows.Forms;

namespace MelvaRel
{
    /// <summary>
    /// A shown window that is never seen, so that the page in it keeps running:
    /// off-screen, no border, not in the taskbar or Alt+Tab, never takes focus.
    /// </summary>
    internal sealed class HiddenHost : Form
    {
        private const int ToolWindow = 0x80, NoActivate = 0x08000000;

        public HiddenHost()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Bounds = new Rectangle(-32000, -32000, 800, 600);
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= ToolWindow | NoActivate;
                return cp;
            }
        }
    }
}
