using System.Windows.Forms;

namespace DradaZa.DradaZaLib
{
    /// <summary>
    /// Lets a WPF window's handle own a Windows Forms dialog.
    /// </summary>
    public class SolrivioWindowWrapper : IWin32Window
    {
        public SolrivioWindowWrapper(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; }
    }
}
