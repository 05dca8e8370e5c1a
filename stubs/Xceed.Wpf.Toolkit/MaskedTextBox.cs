// Stand-in for the Xceed.Wpf.Toolkit package, which no registry here serves: MaskedTextBox. The
// callers set no mask, so it is a plain text box under the toolkit's name.
using System.Runtime.Versioning;
using System.Windows.Controls;

namespace Xceed.Wpf.Toolkit
{
    [SupportedOSPlatform("windows")]
    public class MaskedTextBox : TextBox
    {
    }
}
