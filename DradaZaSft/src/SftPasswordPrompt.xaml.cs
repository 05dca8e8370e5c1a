/*
 * Password dialog in which OK, Cancel and Enter all just close the window. The caller reads the
 * typed text afterwards through GetEnteredPassword, so in this code OK and Cancel give the same
 * result.
 */
using System.Windows;
using System.Windows.Input;

namespace DradaZa.Sft
{
    internal partial class SftPasswordPrompt : System.Windows.Window
    {
        internal SftPasswordPrompt()
        {
            InitializeComponent();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {

            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        public string GetEnteredPassword()
        {

            return PasswordTextBox.Text;
        }

        private void PasswordTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                this.Close();
            }
        }
    }
}
