using System.Runtime.Versioning;
using System.Windows;
using Gma.System.MouseKeyHook;

namespace DradaZa.Sft
{
    /// <summary>
    /// File → Settings. OK saves the fields; Cancel or closing leaves the settings as they were.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public partial class SftSettingsWindow : Window
    {
        private SftSettings sftSettings = SftSettings.Default;

        public SftSettingsWindow()
        {
            InitializeComponent();
            FireGunHotKeyTextBox.Text = sftSettings.FireGunHotKey;
            SpeakMeasurementCheckBox.IsChecked = sftSettings.SpeakMeasurement;
            SpeakErrorMessageCheckBox.IsChecked = sftSettings.SpeakErrorMessage;
            DailyCheckCheckBox.IsChecked = sftSettings.DailyCheck;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // The hotkey is saved only in a form that SftConfigWindow.Subscribe can read back.
            try
            {
                Combination.FromString(FireGunHotKeyTextBox.Text);
            }
            catch (ArgumentException)
            {
                MessageBox.Show(this, "Enter the hotkey as key names joined by +, e.g. Control+Shift+F", "Settings");
                return;
            }

            sftSettings.FireGunHotKey = FireGunHotKeyTextBox.Text;
            sftSettings.SpeakMeasurement = SpeakMeasurementCheckBox.IsChecked == true;
            sftSettings.SpeakErrorMessage = SpeakErrorMessageCheckBox.IsChecked == true;
            sftSettings.DailyCheck = DailyCheckCheckBox.IsChecked == true;
            sftSettings.Save();
            DialogResult = true;
        }
    }
}
