/*
 * Runs a calibration check on a connected device by collecting five low-force and five high-force
 * readings and testing each against a fixed band. Raw measurements arrive through a device event
 * and are parsed. They are then marshalled to the UI thread, sorted into two lists and shown in
 * ten labels. Once both lists hold five, a full pass writes today's date to the device and closes
 * the window. Closing asks for confirmation unless closeFlag is set, which happens on disconnect
 * or after a pass. The device handlers are detached when the window closes, and callers read the
 * outcome through GetResult.
 */
#pragma warning disable CS8618 // Non-nullable field must contain a value when exiting constructor.

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using static DradaZa.DradaZaLib.BluetoothDongle;

namespace DradaZa.Sft
{
    [SupportedOSPlatform("windows")]
    public partial class SftCheckCalibration : Window
    {
        private SftDevice sftDevice;

        /// <summary>
        /// Bands are target plus or minus 5, checked inclusively: low accepts 11 to 21 and high
        /// accepts 56 to 66.
        /// </summary>
        const float LOW = 16;
        const float LOW_MINIMUM = LOW - 5;
        const float LOW_MAXIMUM = LOW + 5;

        const float HIGH = 61;
        const float HIGH_MINIMUM = HIGH - 5;
        const float HIGH_MAXIMUM = HIGH + 5;
        
        private List<SftCheckCalibrationRow> sftCheckCalibrationRow = new List<SftCheckCalibrationRow>();
        /// <summary>
        /// Readings in arrival order, at most five in each list; they are changed only on the UI
        /// thread.
        /// </summary>
        private List<float> lowGTests = new List<float>();
        private List<float> highGTests = new List<float>();
        /// <summary>
        /// Becomes true only when all ten readings fall inside their bands.
        /// </summary>
        private bool result = false;
        /// <summary>
        /// When true, Closing skips the confirmation prompt.
        /// </summary>
        bool closeFlag = false;

        public SftCheckCalibration(SftDevice sftDevice)
        {
            this.sftDevice = sftDevice;
            InitializeComponent();
            // The measurement handler is attached here, while the connection handler waits for
            // Loaded. Both are removed in Closed, so the device stops calling into a closed
            // window.
            sftDevice.RawMeasurementReceived += SftDevice_RawMeasurementReceived;
            this.Closing += SftCheckCalibration_Closing;
            this.Closed += SftCheckCalibration_Closed;
            this.Loaded += SftCheckCalibration_Loaded;
        }

        private void SftCheckCalibration_Loaded(object sender, RoutedEventArgs e)
        {
            sftDevice.ConnectionStateChanged += SftDevice_ConnectionStateChanged;
        }

        private void SftDevice_ConnectionStateChanged(ConnectionState connectionState)
        {
            switch (connectionState)
            {
                case ConnectionState.Disconnected:
                    // The close is queued on the window's dispatcher because a WPF window must be
                    // closed on its own thread. The flag is set first so Closing does not ask
                    // about a device that is already gone.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        closeFlag = true;
                        this.Close();
                    }));
                    break;
            }
        }

        private void SftCheckCalibration_Closing(object? sender, CancelEventArgs e)
        {
            if (!closeFlag)
            {
                var result = SolrivioMessageBox.Show(new SolrivioWindowWrapper(new WindowInteropHelper(this).Handle), "Are you sure you want to cancel?", "Cancel", System.Windows.Forms.MessageBoxButtons.YesNo);
                // Any answer other than Yes keeps the window open.
                if (result != System.Windows.Forms.DialogResult.Yes)
                {
                    e.Cancel = true;
                }
            }
        }

        private void SftCheckCalibration_Closed(object? sender, EventArgs e)
        {
            sftDevice.RawMeasurementReceived -= SftDevice_RawMeasurementReceived;
            sftDevice.ConnectionStateChanged -= SftDevice_ConnectionStateChanged;
        }

        private void UpdateLabel(Label label, float min, float max)
        {
            // Null or empty content is styled neutral, green on transparent, so cleared slots are
            // not flagged. Otherwise the shown text is parsed back to a float and checked
            // inclusively; with the low band, 21 stays green and 21.5 turns white on red.
            if (label.Content != null && !label.Content.Equals(""))
            {
                float value = float.Parse(label.Content.ToString());
                if (value >= min && value <= max)
                {
                    label.Background = Brushes.Transparent;
                    label.Foreground = Brushes.Green;
                }
                else
                {
                    label.Background = Brushes.Red;
                    label.Foreground = Brushes.White;
                }
            }
            else
            {
                label.Background = Brushes.Transparent;
                label.Foreground = Brushes.Green;
            }
        }

        /// <summary>
        /// Clears both lists and all ten labels, then repaints them neutral. It does not touch
        /// result.
        /// </summary>
        private void ResetMeasurements()
        {
            lowGTests.Clear();
            highGTests.Clear();

            LowFirstLabel.Content = "";
            LowSecondLabel.Content = "";
            LowThirdLabel.Content = "";
            LowFourthLabel.Content = "";
            LowFifthLabel.Content = "";

            HighFirstLabel.Content = "";
            HighSecondLabel.Content = "";
            HighThirdLabel.Content = "";
            HighFourthLabel.Content = "";
            HighFifthLabel.Content = "";
            
            UpdateLabel(HighFirstLabel, HIGH_MINIMUM, HIGH_MAXIMUM);
            UpdateLabel(HighSecondLabel, HIGH_MINIMUM, HIGH_MAXIMUM);
            UpdateLabel(HighThirdLabel, HIGH_MINIMUM, HIGH_MAXIMUM);
            UpdateLabel(HighFourthLabel, HIGH_MINIMUM, HIGH_MAXIMUM);
            UpdateLabel(HighFifthLabel, HIGH_MINIMUM, HIGH_MAXIMUM);

            UpdateLabel(LowFirstLabel, LOW_MINIMUM, LOW_MAXIMUM);
            UpdateLabel(LowSecondLabel, LOW_MINIMUM, LOW_MAXIMUM);
            UpdateLabel(LowThirdLabel, LOW_MINIMUM, LOW_MAXIMUM);
            UpdateLabel(LowFourthLabel, LOW_MINIMUM, LOW_MAXIMUM);
            UpdateLabel(LowFifthLabel, LOW_MINIMUM, LOW_MAXIMUM);
        }

        private void UpdateUI()
        {
            float averageLow = 0;
            // Each reading's index picks its label, index 0 for the First label through index 4
            // for the Fifth.
            for (int i = 0; i < lowGTests.Count; ++i)
            {
                averageLow += lowGTests[i];
                switch (i)
                {
                    case 0:
                        LowFirstLabel.Content = lowGTests[i];
                        break;

                    case 1:
                        LowSecondLabel.Content = lowGTests[i];
                        break;

                    case 2:
                        LowThirdLabel.Content = lowGTests[i];
                        break;

                    case 3:
                        LowFourthLabel.Content = lowGTests[i];
                        break;

                    case 4:
                        LowFifthLabel.Content = lowGTests[i];
                        break;
                }
            }
            UpdateLabel(LowFirstLabel, LOW_MINIMUM, LOW_MAXIMUM);
            UpdateLabel(LowSecondLabel, LOW_MINIMUM, LOW_MAXIMUM);
            UpdateLabel(LowThirdLabel, LOW_MINIMUM, LOW_MAXIMUM);
            UpdateLabel(LowFourthLabel, LOW_MINIMUM, LOW_MAXIMUM);
            UpdateLabel(LowFifthLabel, LOW_MINIMUM, LOW_MAXIMUM);

            averageLow = 0;
            for (int i = 0; i < highGTests.Count; ++i)
            {
                averageLow += highGTests[i];

                switch (i)
                {
                    case 0:
                        HighFirstLabel.Content = highGTests[i];
                        break;

                    case 1:
                        HighSecondLabel.Content = highGTests[i];
                        break;

                    case 2:
                        HighThirdLabel.Content = highGTests[i];
                        break;

                    case 3:
                        HighFourthLabel.Content = highGTests[i];
                        break;

                    case 4:
                        HighFifthLabel.Content = highGTests[i];
                        break;
                }
            }
            UpdateLabel(HighFirstLabel, HIGH_MINIMUM, HIGH_MAXIMUM);
            UpdateLabel(HighSecondLabel, HIGH_MINIMUM, HIGH_MAXIMUM);
            UpdateLabel(HighThirdLabel, HIGH_MINIMUM, HIGH_MAXIMUM);
            UpdateLabel(HighFourthLabel, HIGH_MINIMUM, HIGH_MAXIMUM);
            UpdateLabel(HighFifthLabel, HIGH_MINIMUM, HIGH_MAXIMUM);

            // The verdict runs only once both lists are full. After that the receive handler stops
            // adding readings and stops calling this method, so it runs at most once per set.
            if (lowGTests.Count == 5 && highGTests.Count == 5)
            {
                int lowOk = 0;
                foreach (float reading in lowGTests)
                {
                    if (reading >= LOW_MINIMUM && reading <= LOW_MAXIMUM) ++lowOk;
                }
                
                int highOk = 0;
                foreach (float reading in highGTests)
                {
                    if (reading >= HIGH_MINIMUM && reading <= HIGH_MAXIMUM) ++highOk;
                }

                if (lowOk == 5 && highOk == 5)
                {
                    // result is set before the popup, so it stays true even if the popup returns
                    // something other than OK and the window stays open.
                    result = true;
                    var popup = SolrivioMessageBox.Show(new SolrivioWindowWrapper(new WindowInteropHelper(this).Handle), "Calibration check passed", "Passed");
                    if (popup == System.Windows.Forms.DialogResult.OK)
                    {
                        // Day, month and two-digit year, with slashes under the invariant culture,
                        // as the config window reads it back.
                        string dateStamp = DateTime.Now.ToString("dd/MM/yy", System.Globalization.CultureInfo.InvariantCulture);
                        sftDevice.WriteCheckDate(dateStamp);
                        closeFlag = true;
                        this.Close();
                    }
                }
                else
                {
                    // On Yes, the lists are emptied and the labels redrawn, ready for ten new
                    // readings. On No, the full lists stay and further readings are dropped until
                    // Reset is pressed or the window closes.
                    var popup = SolrivioMessageBox.Show(new SolrivioWindowWrapper(new WindowInteropHelper(this).Handle), "Check failed do you want to try again?", "Failed", System.Windows.Forms.MessageBoxButtons.YesNo);
                    if (popup == System.Windows.Forms.DialogResult.Yes)
                    {
                        ResetMeasurements();
                        UpdateUI();
                    }
                }
            }
        }

        private void SftDevice_RawMeasurementReceived(SftDevice.SftMeasurement measurement)
        {
            // GForce arrives as text and is parsed here, on the event's thread, before the work is
            // queued. The lists are changed only inside the dispatched action.
            var gForce = float.Parse(measurement.GForce);
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Readings below 35 count as low and 35 or above as high, so 18.2 fills the next
                // low slot and 60 the next high one. A reading for a full list is dropped without
                // a redraw.
                if (gForce < 35)
                {
                    if (lowGTests.Count < 5)
                    {
                        lowGTests.Add(gForce);
                        UpdateUI();
                    }
                }
                else
                {
                    if (highGTests.Count < 5)
                    {
                        highGTests.Add(gForce);
                        UpdateUI();
                    }
                }
            }));
            
        }

        /// <summary>
        /// Meaningful once the window has closed; true only if a full set passed.
        /// </summary>
        public bool GetResult()
        {
            return result;
        }

        /// <summary>
        /// Goes through Closing, so the user is asked to confirm unless closeFlag is already set.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            // Only clears the readings; a new verdict needs ten fresh ones.
            ResetMeasurements();
        }

        private class SftCheckCalibrationRow
        {
            public string LowMeasurement { get; set; }
            public string HighMeasurement { get; set; }
        }
    }
}
