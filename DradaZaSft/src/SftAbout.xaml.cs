/*
 * About window that appends the application version and the Bluetooth dongle's soft-device version
 * to their text blocks. It also opens a support email whose subject carries the serial number
 * stored as PreviousDeviceSerialNumber.
 */
#pragma warning disable CS8618 // Non-nullable field must contain a value when exiting constructor.

using System;
using System.CodeDom;
using System.Runtime.Versioning;
using System.Web;
using System.Windows;

namespace DradaZa.Sft
{
    [SupportedOSPlatform("windows")]
    partial class SftAbout : Window
    {
        public SftAbout()
        {
            InitializeComponent();
            TitleTextBlock.Text = TitleTextBlock.Text + " " + Util.GetVersion();
            DongleVersionTextBlock.Text = DongleVersionTextBlock.Text + " " + Global.GetBluetoothDongle().GetSoftDeviceVersion(); 
        }

        private void EmailSupportButton_Click(object sender, RoutedEventArgs e)
        {
            SftSettings sftSettings = SftSettings.Default;
            // The subject is percent-escaped so spaces and symbols in the serial number survive in
            // the mailto URI. UseShellExecute lets the shell hand the URI to the default mail
            // handler instead of trying to run it as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(string.Format("mailto:support@sample-devices.example?subject={0}&body={1}", Uri.EscapeDataString("SFT: " + sftSettings.PreviousDeviceSerialNumber), Uri.EscapeDataString(""))) { UseShellExecute = true });
        }
    }
}
