/*
 * Shows a fixed copy of the log's time-stamped lines, one per row, oldest at the top.
 */
using System.Runtime.Versioning;
using System.Windows;

namespace DradaZa.DradaZaLib
{
    [SupportedOSPlatform("windows")]
    public partial class SolrivioLogWindow : Window
    {
        public SolrivioLogWindow(string[] lines)
        {
            InitializeComponent();
            LogTextBox.Text = string.Join(Environment.NewLine, lines);
            // Scrolls down so the latest lines are in view.
            LogTextBox.ScrollToEnd();
        }
    }
}
