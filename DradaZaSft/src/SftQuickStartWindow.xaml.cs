/*
 * Quick start window that only loads its XAML layout and adds no behaviour of its own.
 */
using System.Windows;

namespace DradaZa.Sft
{
    public partial class SftQuickStartWindow : System.Windows.Window
    {
        public SftQuickStartWindow()
        {
            InitializeComponent();
        }
    }
}
