/*
 * Manufacturer service window for an SFT device. It loads device data when opened and again on
 * each reconnect. It writes values as text commands made of a prefix plus the field's content,
 * then reads each value back. Replies arrive through four device events, which are subscribed in
 * Loaded and removed in Closed, and every control update is queued on the dispatcher. A goForever
 * flag, toggled through a button's text, makes each finished test start the next one; which of two
 * handlers restarts it depends on whether the config window's graph window is open.
 */
using System.Windows;
using System.Windows.Controls;
using System;
using System.Management;
using System.Threading;
using System.Runtime.Versioning;
using System.Timers;
using static DradaZa.DradaZaLib.BluetoothDongle;


namespace DradaZa.Sft
{
    [SupportedOSPlatform("windows")]
    internal partial class SftManufacturerWindow : System.Windows.Window
    {

        /// <summary>
        /// The device shared with the config window; every command and read in this class goes
        /// through it.
        /// </summary>
        private SftDevice sftDevice;
        private SftConfigWindow sftConfigWindow;
        /// <summary>
        /// Command prefixes to which the value is appended directly, e.g. the serial number text
        /// after COMMAND_WRITE_SERIAL_NUMBER, or "reference|count" after a calibration point
        /// prefix.
        /// </summary>
        const string COMMAND_WRITE_CALIBRATION_DATE = "D,WELpass,";
        const string COMMAND_WRITE_SERIAL_NUMBER = "S,WELserial,";
        const string COMMAND_START_ADC = "gos";
        const string COMMAND_START_MEASUREMENT_NO_DELAY = "gond";
        const string COMMAND_WRITE_MULTIPLIER = "M,";
        const string COMMAND_WRITE_CALIBRATION_POINT_ONE = "CP1,WELpass,";
        const string COMMAND_WRITE_CALIBRATION_POINT_TWO = "CP2,WELpass,";
        const string COMMAND_WRITE_CALIBRATION_POINT_THREE = "CP3,WELpass,";

        /// <summary>
        /// Go-forever loop state, always set and cleared together with goForeverButton's text; the
        /// two data handlers read it to decide whether to start another test.
        /// </summary>
        bool goForever = false;

        internal SftManufacturerWindow(SftDevice sft, SftConfigWindow sftConfigWindow)
        {

            // The window is built only when the device's password result is "1". Otherwise it
            // closes itself without initializing components or subscribing to any event, then
            // blocks the calling thread for one second.
            if (sft.GetPasswordResult() == "1")
            {
                sftDevice = sft;
                this.sftConfigWindow = sftConfigWindow;
                this.InitializeComponent();
                this.Loaded += SftManufacturerWindow_Loaded;
                this.Closed += SftManufacturerWindow_Closed;
            }
            else
            {
                this.Close();
                Thread.Sleep(1000);
            }
        }
        private void SftManufacturerWindow_Closed(object sender, EventArgs e)
        {
            // Removes the four handlers added in Loaded, so the device stops calling into this
            // window once it is closed.
            sftDevice.ConnectionStateChanged -= SftDevice_ConnectionStateChanged;
            sftDevice.RawSampleDataReceived -= SftDevice_RawSampleDataReceived;
            sftDevice.ResponseReceived -= SftDevice_ResponseReceived;
            sftDevice.RawMeasurementReceived -= SftDevice_RawMeasurementReceived;
        }

        /// <summary>
        /// Sends the reads for serial number, stats, licence key and calibration date; their
        /// replies come back through SftDevice_ResponseReceived, which fills the fields. The MAC
        /// label update and the calibration point read are queued on the dispatcher, so they also
        /// run on the UI thread when this is called from the connection event.
        /// </summary>
        private void LoadFromSft()
        {
            sftDevice.ReadSerialNumber();
            sftDevice.ReadStats();
            sftDevice.ReadLicenseKey();
            sftDevice.ReadCalibrationDate();    
            this.Dispatcher.BeginInvoke(() =>
            {
                MacLabel.Content = sftDevice.GetMacAddress();
            });
            LoadCalibrationPointData();
        }

        private void SftManufacturerWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Subscribing on Loaded means the controls the handlers write to already exist, since
            // InitializeComponent has run.
            sftDevice.ConnectionStateChanged += SftDevice_ConnectionStateChanged;
            sftDevice.RawSampleDataReceived += SftDevice_RawSampleDataReceived;
            sftDevice.ResponseReceived += SftDevice_ResponseReceived;
            sftDevice.RawMeasurementReceived += SftDevice_RawMeasurementReceived;
            LoadFromSft();
        }

        private void SftDevice_RawMeasurementReceived(SftDevice.SftMeasurement measurement)
        {
          
            // While the calibration panel is hidden, CountLabel keeps its value; a calibration
            // point read-back also writes to it, so it holds whichever arrived last.
            this.Dispatcher.BeginInvoke(() =>
            {
                if (CalibrateStackPanel.IsVisible)
                {
                    CountLabel.Content = measurement.Raw;
                }
            });

            // In go-forever mode exactly one handler restarts the test. This one does it when the
            // graph window is closed, and SftDevice_RawSampleDataReceived does it when the graph
            // window is open.
            if (sftConfigWindow.isGraphWindowOpen() == false && goForever == true)
            {
                sftDevice.StartTest();
            }


        }

        private void SftDevice_ConnectionStateChanged(ConnectionState connectionState)
        {
            // Each reconnect reruns the same full load that Loaded performs.
            if (connectionState == ConnectionState.Connected)
            {
                LoadFromSft();
            }
        }

        private void SftDevice_ResponseReceived(SftDevice.Response eventType, string[] response)
        {
            switch (eventType)
            {
                case SftDevice.Response.AdcReading:

                    this.Dispatcher.BeginInvoke(() =>
                    {
                        // The reading is subtracted from 32767 and divided by this gain; a reading
                        // of "30000" gives (32767 - 30000) / 279.05225 ≈ 9.916, and the label
                        // shows the raw text followed by that result.
                        float accelGain = 279.05225f;
                        // The device's decimal point is read under the invariant culture. Text
                        // that is no number throws in the dispatcher callback, not in this handler.
                        float adcOffset = float.Parse(response[0], System.Globalization.CultureInfo.InvariantCulture);
                        adcOffset = 32767 - adcOffset;
                        adcOffset = adcOffset / accelGain;


                        AdcAverageLabel.Content = response[0] +" "+ adcOffset.ToString();
                    });
                    break;
                case SftDevice.Response.SerialNumber:
                    this.Dispatcher.BeginInvoke(() =>
                    {
                        SerialNumberTextBox.Text = response[0];
                    });
                    break;
                case SftDevice.Response.Stats:

                    this.Dispatcher.BeginInvoke(() =>
                    {
                        // A stats reply needs at least four fields, read in the order
                        // measurements, over-100G measurements, power cycles and USB plug cycles;
                        // fewer fields throw inside the dispatcher callback.
                        MeasurementsLabel.Content = response[0];
                        MeasurementsOver100GLabel.Content = response[1];
                        PowerCyclesLabel.Content = response[2];
                        UsbPlugCyclesLabel.Content = response[3];
                    });
                    break;
                case SftDevice.Response.CalibrationDate:
                    this.Dispatcher.BeginInvoke(() =>
                    {
                        // This must match the "dd/MM/yy" text written by
                        // UpdateCalibrationDateButton_Click. ParseExact throws FormatException on
                        // any other shape.
                        var dateTime = DateTime.ParseExact(response[0], "dd/MM/yy", new System.Globalization.CultureInfo("en-NZ"));
                        UpdateCalibrationDateDatePicker.SelectedDate = dateTime;
                    });
                    break;
                // All three point replies write to the same Reference and Count controls, so these
                // show whichever point's reply arrived last. response[0] is the reference, parsed
                // as an invariant-culture decimal, and response[1] is the count.
                case SftDevice.Response.CalibrationPointOne:
                    this.Dispatcher.BeginInvoke(() =>
                    {
                        ReferenceDecimalUpDown.Value = decimal.Parse(response[0], System.Globalization.CultureInfo.InvariantCulture);
                        CountLabel.Content = response[1];
                    });
                    break;
                case SftDevice.Response.CalibrationPointTwo:
                    this.Dispatcher.BeginInvoke(() =>
                    {
                        ReferenceDecimalUpDown.Value = decimal.Parse(response[0], System.Globalization.CultureInfo.InvariantCulture);
                        CountLabel.Content = response[1];
                    });
                    break;
                case SftDevice.Response.CalibrationPointThree:
                    this.Dispatcher.BeginInvoke(() =>
                    {
                        ReferenceDecimalUpDown.Value = decimal.Parse(response[0], System.Globalization.CultureInfo.InvariantCulture);
                        CountLabel.Content = response[1];
                    });
                    break;
                case SftDevice.Response.LicenseKey:
                    this.Dispatcher.BeginInvoke(() =>
                    {
                        LicenceKeyTextBox.Text = response[0];
                    });
                    break;
                case SftDevice.Response.McuTemperature:
                    this.Dispatcher.BeginInvoke(() =>
                    {
                        McuTemperatureLabel.Content = response[0];
                    });
                    break;


            }
        }

        private void SftDevice_RawSampleDataReceived(ushort[] adcValue)
        {

            // Restarts the test in go-forever mode while the graph window is open; the matching
            // check for a closed graph window is in SftDevice_RawMeasurementReceived.
            if (sftConfigWindow.isGraphWindowOpen() == true && goForever == true)
            {
                sftDevice.StartTest();
            }
        }


        private void goCommandButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            sftDevice.StartTest();
        }

        private void goForeverButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The button's text doubles as the mode state. "Go Forever" starts the loop with one
            // test; any other text clears the flag, so no further test starts after the current
            // one.
            if (goForeverButton.Content.ToString() == "Go Forever")
            {
                goForever = true;
                goForeverButton.Content = "Stop";
                sftDevice.StartTest();
            }
            else
            {
                goForever = false;
                goForeverButton.Content = "Go Forever";
            }


        }

        private void UpdateSnButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Accepts the text only if it contains no underscore: "AB_12" splits into two parts
            // and is refused, while "AB12", or an empty box, splits into one part and is written,
            // then read back.
            if (SerialNumberTextBox.Text.Split('_').Length - 1 == 0)
            {
                sftDevice.SendGenericCommand(COMMAND_WRITE_SERIAL_NUMBER + SerialNumberTextBox.Text);
                sftDevice.ReadSerialNumber();
            }
            else
            {
                MessageBox.Show("Enter serial number");
            }
        }

        private void UpdateCalibrationDateButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (UpdateCalibrationDateDatePicker.SelectedDate.HasValue)
            {
                var selectedDate = UpdateCalibrationDateDatePicker.SelectedDate.Value;
                // InvariantCulture keeps '/' as a literal separator whatever the PC's regional
                // date settings are.
                var formattedDate = selectedDate.ToString("dd/MM/yy", System.Globalization.CultureInfo.InvariantCulture);
                sftDevice.SendGenericCommand(COMMAND_WRITE_CALIBRATION_DATE + formattedDate);
                sftDevice.ReadCalibrationDate();
            }
            else
            {
                MessageBox.Show("Select calibration date");
            }

        }
        /// <summary>
        /// Clears the loop only if it is running, judged by the button text, so that the ADC and
        /// no-delay commands are not followed by automatically restarted tests.
        /// </summary>
        private void stopGoForever()
        {
            if (goForeverButton.Content.ToString() == "Stop")
            {
                goForeverButton.Content = "Go Forever";
                goForever = false;
            }
        }
        private void readADCButton_Click(object sender, RoutedEventArgs e)
        {
            stopGoForever();
            sftDevice.SendGenericCommand(COMMAND_START_ADC);
        }

        private void GoNoDelay_Click(object sender, RoutedEventArgs e)
        {
            stopGoForever();
            sftDevice.SendGenericCommand(COMMAND_START_MEASUREMENT_NO_DELAY);
        }

        private void CalibrateButton_Click(object sender, RoutedEventArgs e)
        {
            // Toggles on the button text. Hidden keeps the panel's layout space, and while the
            // panel is hidden, live measurements no longer update CountLabel.
            if (CalibrateButton.Content.ToString() == "Calibrate")
            {
                CalibrateStackPanel.Visibility = Visibility.Visible;
                CalibrateButton.Content = "Close Calibration";
            }
            else
            {
                CalibrateStackPanel.Visibility = Visibility.Hidden;
                CalibrateButton.Content = "Calibrate";
            }
        }
        private void LoadCalibrationPointData()
        {
            // Queued on the combo box's dispatcher so SelectedIndex is read on the UI thread
            // whichever thread calls this.
            CalibrationPointComboBox.Dispatcher.BeginInvoke(new Action(LoadSelectedCalibrationPoint));
        }

        /// <summary>
        /// Asks the device for the chosen point. The reply handlers fill Reference and Count.
        /// </summary>
        private void LoadSelectedCalibrationPoint()
        {
            // An index outside 0 to 2, such as -1 when nothing is selected, sends no read.
            switch (CalibrationPointComboBox.SelectedIndex)
            {
                case 0:
                    sftDevice.ReadCalibrationPointOne();
                    break;
                case 1:
                    sftDevice.ReadCalibrationPointTwo();
                    break;
                case 2:
                    sftDevice.ReadCalibrationPointThree();
                    break;
            }
        }

        /// <summary>
        /// Writes the chosen point as "reference|count", the count being the last test's raw value
        /// that CountLabel shows while calibrating, then reads it back.
        /// </summary>
        private void SaveCalibrationPointButton_Click(object sender, RoutedEventArgs e)
        {
            // SelectedIndex picks the prefix: point two with reference 1.5 and count 4012 sends
            // "CP2,WELpass,1.5|4012", and a null reference becomes empty, giving
            // "CP2,WELpass,|4012".
            string[] commands = { COMMAND_WRITE_CALIBRATION_POINT_ONE, COMMAND_WRITE_CALIBRATION_POINT_TWO, COMMAND_WRITE_CALIBRATION_POINT_THREE };
            if (CalibrationPointComboBox.SelectedIndex < 0)
            {
                MessageBox.Show("Select calibration point");
                return;
            }
            string reference = ReferenceDecimalUpDown.Value?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
            sftDevice.SendGenericCommand(commands[CalibrationPointComboBox.SelectedIndex] + reference + "|" + CountLabel.Content);
            LoadCalibrationPointData();
        }

        private void CalibrationPointComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LoadCalibrationPointData();
        }

        private void TakeMeasurementButton_Click(object sender, RoutedEventArgs e)
        {
            sftDevice.StartTest();
        }

        private void ResetCalibration_Click(object sender, RoutedEventArgs e)
        {
            // Zeroes the reference and count of all three points, then reads back only the point
            // selected in the combo box.
            sftDevice.SendGenericCommand(COMMAND_WRITE_CALIBRATION_POINT_ONE + "0.0" + "|" + "0");
            sftDevice.SendGenericCommand(COMMAND_WRITE_CALIBRATION_POINT_TWO + "0.0" + "|" + "0");
            sftDevice.SendGenericCommand(COMMAND_WRITE_CALIBRATION_POINT_THREE + "0.0" + "|" + "0");
            LoadCalibrationPointData();
        }

        private void showDongleConsoleButton_Click(object sender, RoutedEventArgs e)
        {
            Global.GetBluetoothDongle().ShowConsole();
        }

        private void MacLabel_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Copies the MAC address that LoadFromSft put in the label.
            Clipboard.SetText(MacLabel.Content.ToString());
        }

        private void FactoryResetButton_Click(object sender, RoutedEventArgs e)
        {
            // After the reset command, settings and counters are read again; of these replies,
            // only the calibration date and stats have cases in this window's
            // SftDevice_ResponseReceived.
            sftDevice.SendGenericCommand("AT+FACTORYRESET");
            sftDevice.ReadDeviceName();
            sftDevice.ReadMinimumGForce();
            sftDevice.ReadMaximumGForce();
            sftDevice.ReadCheckDate();
            sftDevice.ReadCalibrationDate();
            sftDevice.ReadStats();
        }

        private void UpdateLicenseKeyButton_Click(object sender, RoutedEventArgs e)
        {
            // Writes the box text and reads it back, so the box shows what the device stored.
            sftDevice.WriteLicenseKey(LicenceKeyTextBox.Text);
            sftDevice.ReadLicenseKey();
        }

        private void McuTemperatureButton_Click(object sender, RoutedEventArgs e)
        {
           sftDevice.ReadMcuTemperature();
        }
    }
}
