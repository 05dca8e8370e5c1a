using System.Runtime.Versioning;
using System.Windows.Forms;

namespace DradaZa.DradaZaLib
{
    /// <summary>
    /// A Windows Forms message box shown over its owner.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class SolrivioMessageBox
    {
        public static DialogResult Show(IWin32Window owner, string text, string caption = "",
            MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None)
        {
            return MessageBox.Show(owner, text, caption, buttons, icon);
        }
    }
}
