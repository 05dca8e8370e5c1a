/*
 * Runs the main window for one SftDevice. It lists nearby devices from Bluetooth advertisements,
 * connects to the chosen one, and shows that device's readings, settings and dates. It can also
 * type each recorded measurement into whatever program has focus. SftConfigWindow_Loaded starts a
 * one-second timer, subscribes to the device events and the dongle's state event, and registers a
 * global hot key; SftConfigWindow_Closed removes all of these. UpdateConnectionState alone decides
 * which controls are live for the Disconnected, Connecting and Connected states, and on Connected
 * it sends the read requests whose replies come back through SftDevice_OnResponseReceived. Most
 * handlers queue their UI work onto the dispatcher with BeginInvoke, and setting controls write to
 * SftSettings and save straight away.
 */
using DradaZa.ConnectLib;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.Versioning;
using System.Speech.Synthesis;
using System.Threading;
using System.Timers;
using System.Web;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DradaZa.DradaZaLib;
using static DradaZa.DradaZaLib.BluetoothDongle;
using Timer = System.Timers.Timer;
using Gma.System.MouseKeyHook;
using System.Windows.Forms;
using GregsStack.InputSimulatorStandard;
using GregsStack.InputSimulatorStandard.Native;
using static DradaZa.DradaZaLib.SolrivioWindowWrapper;
using System.Windows.Interop;
using System.Windows.Threading;
using DradaZa.ConnectLib.DFU;
using System.IO;
using MessageBox = System.Windows.MessageBox;

namespace DradaZa.Sft
{
    [SupportedOSPlatform("windows")]
    public partial class SftConfigWindow : Window
    {
        /// <summary>
        /// One entry in the device list, built from advertisements. Each setter raises
        /// PropertyChanged only when the value really changes, and also raises it for the image
        /// property derived from that value, so bound images refresh together with their source.
        /// </summary>
        private class DeviceComboBoxItem : INotifyPropertyChanged
        {
            /// <summary>
            /// The MAC address is the key: advertisements and RSSI updates find their entry by
            /// comparing it as a plain string.
            /// </summary>
            public string MacAddress
            {
                get { return macAddress; }
                set
                {
                    if (macAddress != value)
                    {
                        macAddress = value;
                        NotifyPropertyChanged("MacAddress");
                    }
                }
            }
            public string DeviceName
            {
                get { return deviceName; }
                set
                {
                    if (deviceName != value)
                    {
                        deviceName = value;
                        NotifyPropertyChanged("DeviceName");
                    }
                }
            }
            public int Rssi
            {
                get { return rssi; }
                set
                {
                    if (rssi != value)
                    {
                        rssi = value;
                        NotifyPropertyChanged("Rssi");
                        // RssiImage is computed from rssi, so its binding has to be told to
                        // re-read whenever rssi changes.
                        NotifyPropertyChanged("RssiImage");
                    }
                }
            }

            /// <summary>
            /// Set from the first byte of the advertisement's manufacturer data. Only 0 and 1
            /// change how the entry is shown.
            /// </summary>
            public byte ButtonPressed
            {
                get { return buttonPressed; }
                set
                {
                    if (buttonPressed != value)
                    {
                        buttonPressed = value;
                        NotifyPropertyChanged("ButtonPressed");
                        // ButtonPressedImage depends on buttonPressed, so it is announced in the
                        // same setter.
                        NotifyPropertyChanged("ButtonPressedImage");
                    }
                }
            }

            private string macAddress;
            private string deviceName;
            private int rssi;

            /// <summary>
            /// A value of 1 shows the blue LED image. A value of 0, or any other value, gives an
            /// empty bitmap, so nothing is drawn.
            /// </summary>
            public ImageSource ButtonPressedImage
            {
                get {
                    if (buttonPressed == 0)
                    {
                        return new BitmapImage();
                    } else if (buttonPressed == 1)
                    {
                        return new BitmapImage(new Uri("../img/led_blue.png", UriKind.Relative));
                    }
                    return new BitmapImage();
                }
            }
            /// <summary>
            /// Swaps to white text on black while buttonPressed is 1, so the entry whose button is
            /// held stands out. Otherwise it is black on white.
            /// </summary>
            public string BackgroundColour { 
                get
                {
                    if (buttonPressed == 1)
                    {
                        return "#000000";
                    }
                    return "#FFFFFF";
                }
            }
            public string ForegroundColour
            {
                get
                {
                    if (buttonPressed == 1)
                    {
                        return "#FFFFFF";
                    }
                    return "#000000";
                }
            }

            /// <summary>
            /// Three signal bands. Above -65 is high. From -65 down to just above -80 is medium, so
            /// -70 gives medium. Anything at -80 or below is low, so -80 itself gives low.
            /// </summary>
            public ImageSource RssiImage
            {
                get
                {
                    if (rssi > -65)
                    {
                        return new BitmapImage(new Uri("../img/rssi_high_black.png", UriKind.Relative));
                    }
                    else if (rssi > -80)
                    {
                        return new BitmapImage(new Uri("../img/rssi_medium_black.png", UriKind.Relative));
                    }
                    return new BitmapImage(new Uri("../img/rssi_low_black.png", UriKind.Relative));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Skips raising the event when nothing is subscribed.
            /// </summary>
            public void NotifyPropertyChanged(string propName)
            {
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
                }
            }

            /// <summary>
            /// Refreshed by every advertisement or RSSI change for this MAC. CheckTimer_Elapsed
            /// drops entries whose value is more than 10 seconds old while no device is connected.
            /// </summary>
            public DateTime LastUpdated
            {
                get { return lastUpdated; }
                set { lastUpdated = value; }
            }

            /// <summary>
            /// Lets the entry show as its device name wherever it is converted to text.
            /// </summary>
            public override string ToString()
            {
                return DeviceName;
            }

            private byte buttonPressed;
            private DateTime lastUpdated;
        }

        /// <summary>
        /// Set as the window's DataContext. SelectedDeviceComboBoxItem is what the connect, update,
        /// apply and selected-devices code reads. Neither property raises change notification
        /// itself.
        /// </summary>
        private class ViewModel
        {
            public ObservableCollection<DeviceComboBoxItem> DeviceComboBoxItems { get; set; }
            public DeviceComboBoxItem SelectedDeviceComboBoxItem { get; set; }
            public ViewModel()
            {
                DeviceComboBoxItems = new ObservableCollection<DeviceComboBoxItem>();
            }
        }

        /// <summary>
        /// Firmware at or above this version lets the minimum G force go down to 5 instead of 10.
        /// The MinimumGForce reply handler compares against it.
        /// </summary>
        private Version FIRMWARE_VERSION_MINIMUM_5G = new Version(1, 0, 21);

        private SftDevice sftDevice;
        private SftGraphWindow lastMeasurementWindow;
        private SftCheckCalibration sftCheckCalibration;
        private SftDailyClean sftDailyClean;
        private SftManufacturerWindow sftManufacturerWindow;
        private SftSettingsWindow sftSettingsWindow;
        /// <summary>
        /// Readings typed since the last Enter in the Zig Zag output format. DisableLink, the reset
        /// button and the link value combo box set it back to zero.
        /// </summary>
        private int zigZagCount;

        private Sound sound = new Sound();
        /// <summary>
        /// Prefix for the admin password command. AboutMenuItem_Click appends the entered text, and
        /// the device's answer arrives as Response.Password.
        /// </summary>
        private const string COMMAND_SEND_PASSWORD = "PASS,";

        SolrivioLog solrivioLog;
        private SftSettings sftSettings;

        BluetoothDongleWindow bluetoothDongleWindow;

        private ViewModel viewModel;

        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a thread-pool thread, so any UI change made from
        /// its handler must go through the dispatcher.
        /// </summary>
        System.Timers.Timer checkTimer;

        /// <summary>
        /// Counts one-second timer ticks. The battery is read on the 60th tick and the count starts
        /// again.
        /// </summary>
        private int readBatteryCounter;
        /// <summary>
        /// Together with cleanDateChecked, makes the clean date and check date replies act only
        /// once per connection. Both are cleared when the state becomes Disconnected.
        /// </summary>
        private bool checkDateChecked;
        private bool cleanDateChecked;

        /// <summary>
        /// Set after a remote disconnect. While it is true, an advertisement from the saved device
        /// is neither auto-selected nor auto-connected.
        /// </summary>
        private bool autoConnectOverride;

        /// <summary>
        /// The global keyboard hook. Subscribe creates it and Unsubscribe disposes it, so it is
        /// kept here to be released later.
        /// </summary>
        Gma.System.MouseKeyHook.IKeyboardMouseEvents m_GlobalHook;

        /// <summary>
        /// Sends the synthetic keystrokes used by TypeMeasurement.
        /// </summary>
        InputSimulator keyboardSimulator = new InputSimulator();

        /// <summary>
        /// sftSettings is assigned before InitializeComponent, so any checkbox handler that fires
        /// while the XAML builds the controls finds it set. Event wiring waits until Loaded.
        /// </summary>
        public SftConfigWindow(SftDevice sftDevice)
        {
            sftSettings = SftSettings.Default;
            InitializeComponent();
            Title += " " + Util.GetVersion();

            solrivioLog = Global.GetLog();

            this.sftDevice = sftDevice;

            viewModel = new ViewModel();
            DataContext = viewModel;

            Loaded += SftConfigWindow_Loaded;
            Closed += SftConfigWindow_Closed;
        }

        /// <summary>
        /// Runs every second on the timer's thread. Battery reads happen only while connected.
        /// Stale entries are pruned only while disconnected, so the connected device stays listed
        /// even when it stops advertising.
        /// </summary>
        private void CheckTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            readBatteryCounter += 1;
            if (readBatteryCounter >= 60)
            {
                // Read battery percentage every minute
                if (sftDevice.GetConnectionState() == ConnectionState.Connected)
                {
                    sftDevice.ReadBatteryPercentage();
                }
                readBatteryCounter = 0;
            }

            if (sftDevice.GetConnectionState() == ConnectionState.Disconnected)
            {
                // The collection is bound to the combo box, so it is changed on the UI thread.
                deviceComboBox.Dispatcher.BeginInvoke(delegate () {
                    // Walks backwards so RemoveAt does not shift entries that are still to be
                    // checked. With entries last seen 3 and 12 seconds ago, only the second is
                    // removed.
                    for (int i = viewModel.DeviceComboBoxItems.Count - 1; i >= 0; i--)
                    {
                        if (DateTime.Now.Subtract(viewModel.DeviceComboBoxItems[i].LastUpdated).TotalSeconds > 10)
                        {
                            viewModel.DeviceComboBoxItems.RemoveAt(i);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Removes each handler added in Loaded, so the device and dongle stop calling this window
        /// after it closes. The new delegate instances still match the ones added, because delegate
        /// equality compares target and method.
        /// </summary>
        private void SftConfigWindow_Closed(object sender, EventArgs e)
        {
            sftDevice.AdvertisementReceivedHandler -= new DradaZaLib.BluetoothDongle.SOLRIVIOBleAdvReportDelegate(BluetoothDongle_OnAdvertisementReceivedHandler);
            sftDevice.ResponseReceived -= new Sft.SftDevice.ResponseReceivedDelegate(SftDevice_OnResponseReceived);
            sftDevice.DisplayMeasurementReceived -= new Sft.SftDevice.SftMeasurementDelegate(SftDevice_DisplayMeasurementReceived);
            sftDevice.RecordMeasurementReceived -= new Sft.SftDevice.SftRecordMeasurementDelegate(SftDevice_RecordMeasurementReceived);
            sftDevice.ErrorOccured -= new Sft.SftDevice.ErrorOccuredDelegate(SftDevice_ErrorOccured);
            sftDevice.ConnectionStateChanged -= new SftDevice.ConnectionStateChangedDelegate(SftDevice_OnConnectionStateChanged);
            sftDevice.RssiChanged -= new DradaZaLib.BluetoothDongle.OnRssiChangedDelegate(SftDevice_OnRssiChanged);
            Global.GetBluetoothDongle().StateChanged -= new DradaZaLib.BluetoothDongle.StateChangedDelegate(SftConfigWindow_StateChanged);
            // Stops the timer and releases the global hook, so the closed window no longer gets
            // ticks or hot key presses.
            checkTimer.Stop();
            Unsubscribe();
        }

        /// <summary>
        /// Runs when the configured hot key is pressed anywhere in the system. It starts a test
        /// only when a device is connected.
        /// </summary>
        private void GlobalHookKeyPress() {
            if (sftDevice.GetConnectionState() == ConnectionState.Connected)
            {
                sftDevice.StartTest();
            }
        }

        private void GlobalHookKey(object sender, KeyPressEventArgs e)
        {
        }

        /// <summary>
        /// Creates the global hook and binds the combination parsed from FireGunHotKey to
        /// GlobalHookKeyPress. The setting is read at each call, so re-subscribing after the
        /// settings dialog picks up a changed hot key.
        /// </summary>
        private void Subscribe()
        {
            m_GlobalHook = Gma.System.MouseKeyHook.Hook.GlobalEvents();

            m_GlobalHook.OnCombination(new Dictionary<Combination, Action>
            {
                {Combination.FromString(SftSettings.Default.FireGunHotKey), GlobalHookKeyPress}
            });
        }

        /// <summary>
        /// Disposing the hook ends all global key handling. Subscribe must run again before the hot
        /// key works.
        /// </summary>
        public void Unsubscribe()
        {
            m_GlobalHook.Dispose();
        }

        /// <summary>
        /// Builds the measurement output mask from the three checkboxes and keeps at least one
        /// output chosen. When all three are cleared, G force is checked again. That raises
        /// Checked, which runs this method once more with G force set before the outer call
        /// finishes with the same values.
        /// </summary>
        private void GenerateMask()
        {
            if (GForceCheckBox.IsChecked == false && PeakWidthCheckBox.IsChecked == false && KgfCheckBox.IsChecked == false) {
                GForceCheckBox.IsChecked = true;
            }

            // Bits are G force 1, peak width 2 and kgf 4. For example, G force and kgf together
            // give 1 | 4 = 5.
            int mask = 0;
            if (GForceCheckBox.IsChecked == true)
            {
                mask |= 1;
            }

            sftSettings.OutputGForce = GForceCheckBox.IsChecked.GetValueOrDefault();

            if (PeakWidthCheckBox.IsChecked == true)
            {
                mask |= 2;
            }

            sftSettings.OutputPeakWidth = PeakWidthCheckBox.IsChecked.GetValueOrDefault();

            if (KgfCheckBox.IsChecked == true)
            {
                mask |= 4;
            }

            sftSettings.OutputKgf = KgfCheckBox.IsChecked.GetValueOrDefault();
            // The choices are saved before the mask is sent, so they survive a restart.
            sftSettings.Save();

            Console.WriteLine(mask);
            sftDevice.SetMeasurementMask(mask);
        }

        /// <summary>
        /// Sets up the window once it is shown. The order matters: the checkbox handlers are
        /// attached only after their values are restored from settings, so restoring does not call
        /// GenerateMask three times, and GenerateMask then runs once on purpose.
        /// </summary>
        private void SftConfigWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // One-second ticks that repeat, because AutoReset is true.
            checkTimer = new System.Timers.Timer(1000);
            checkTimer.Interval = 1000;
            checkTimer.AutoReset = true;
            checkTimer.Elapsed += CheckTimer_Elapsed;
            checkTimer.Enabled = true;
            checkTimer.Start();

            // Every subscription made here is removed in SftConfigWindow_Closed, and the two lists
            // must be kept in step.
            sftDevice.AdvertisementReceivedHandler += new DradaZaLib.BluetoothDongle.SOLRIVIOBleAdvReportDelegate(BluetoothDongle_OnAdvertisementReceivedHandler);
            sftDevice.ResponseReceived += new SftDevice.ResponseReceivedDelegate(SftDevice_OnResponseReceived);
            sftDevice.DisplayMeasurementReceived += new SftDevice.SftMeasurementDelegate(SftDevice_DisplayMeasurementReceived);
            sftDevice.RecordMeasurementReceived += new SftDevice.SftRecordMeasurementDelegate(SftDevice_RecordMeasurementReceived);
            sftDevice.ErrorOccured += new SftDevice.ErrorOccuredDelegate(SftDevice_ErrorOccured);
            sftDevice.ConnectionStateChanged += new SftDevice.ConnectionStateChangedDelegate(SftDevice_OnConnectionStateChanged);
            sftDevice.RssiChanged += new DradaZaLib.BluetoothDongle.OnRssiChangedDelegate(SftDevice_OnRssiChanged);

            LinkOutputFormatComboBox.SelectedIndex = sftSettings.LinkOutputFormat;
            LinkGroupSizeIntegerUpDown.Value = sftSettings.LinkGroupSize;
            AutoConnectCheckBox.IsChecked = sftSettings.AutoConnect;

            GForceCheckBox.IsChecked = sftSettings.OutputGForce;
            PeakWidthCheckBox.IsChecked = sftSettings.OutputPeakWidth;
            KgfCheckBox.IsChecked = sftSettings.OutputKgf;

            GForceCheckBox.Checked += SftValueCheckBox_CheckChanged;
            GForceCheckBox.Unchecked += SftValueCheckBox_CheckChanged;
            PeakWidthCheckBox.Checked += SftValueCheckBox_CheckChanged;
            PeakWidthCheckBox.Unchecked += SftValueCheckBox_CheckChanged;
            KgfCheckBox.Checked += SftValueCheckBox_CheckChanged;
            KgfCheckBox.Unchecked += SftValueCheckBox_CheckChanged;

            // Sends the restored output mask to the device and shows the group size panel only for
            // Zig Zag.
            GenerateMask();
            UpdateOutputFormat();

            // Watches the dongle from now on. If the dongle is already absent, the insert dialog
            // is shown straight away.
            Global.GetBluetoothDongle().StateChanged += SftConfigWindow_StateChanged;
            if (Global.GetBluetoothDongle().GetState() == State.Disconnect) {
                ShowInsertDongleWindow();
            }

            // Add device that was previously selected to list and select it
            if (sftDevice.GetMacAddress() != null)
            {
                // The remembered device is listed at once, before any advertisement arrives. A
                // later advertisement with the same MAC updates this entry rather than adding a
                // second one. Stamping LastUpdated keeps the timer from removing it for 10
                // seconds.
                DeviceComboBoxItem device = new DeviceComboBoxItem();
                device.MacAddress = sftDevice.GetMacAddress();
                device.DeviceName = sftDevice.GetDeviceName();
                device.LastUpdated = DateTime.Now;
                viewModel.DeviceComboBoxItems.Add(device);
                deviceComboBox.SelectedItem = device;
            }

            // Sets the controls for the current state, then registers the hot key last.
            UpdateConnectionState();
            Subscribe();
        }

        /// <summary>
        /// Handles a finished measurement. It speaks the first value on its own thread, so the
        /// dispatcher is not held while speaking. It types the values only when every guard below
        /// allows it. At least one measurement must be present.
        /// </summary>
        private void SftDevice_RecordMeasurementReceived(Measurement[] measurements)
        {
            Dispatcher.BeginInvoke(delegate () {
                if (sftSettings.SpeakMeasurement)
                {
                    new Thread(() =>
                    {
                        SolrivioTts solrivioTts = new SolrivioTts();
                        solrivioTts.Speak(measurements[0].Value);
                    }).Start();
                }

                // Only simulate key press when Enable Link has been pressed and the active window is not SFT
                if (LinkEnableButton.Content.ToString() == "Disable" && IsActive == false)
                {
                    if (sftManufacturerWindow == null || sftManufacturerWindow.IsActive == false)
                    {
                        // Only simulate key press when last measurement window and daily clean and calibration window are not open
                        if (lastMeasurementWindow == null || lastMeasurementWindow.IsActive == false)
                        {
                            if (sftDailyClean == null || sftDailyClean.IsActive == false)
                            {
                                if (sftCheckCalibration == null || sftCheckCalibration.IsActive == false)
                                {
                                    // The settings window is tested only for null, because it is
                                    // non-null only while its modal dialog is open.
                                    if (sftSettingsWindow == null)
                                    {
                                        TypeMeasurement(measurements);
                                    }
                                }
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Shows the insert-dongle dialog modally, owned by this window. ShowDialog returns when
        /// the dialog closes, for example when a Connected dongle state closes it. If the dongle is
        /// still disconnected at that point, the whole window closes.
        /// </summary>
        private void ShowInsertDongleWindow()
        {
            Dispatcher.BeginInvoke(delegate ()
            {
                bluetoothDongleWindow = new BluetoothDongleWindow();
                bluetoothDongleWindow.Owner = this;
                bluetoothDongleWindow.ShowDialog();

                if (Global.GetBluetoothDongle().GetState() == State.Disconnect)
                {
                    Close();
                }
        });
        }

        /// <summary>
        /// Responds only to Disconnect and Connected dongle states; any other state is ignored. A
        /// reconnect closes the insert dialog if one was opened.
        /// </summary>
        private void SftConfigWindow_StateChanged(State state)
        {
            switch (state)
            {
                case State.Disconnect:
                    ShowInsertDongleWindow();
                    break;
                case State.Connected:
                    Dispatcher.BeginInvoke(delegate ()
                    {
                        if (bluetoothDongleWindow != null)
                        {
                            bluetoothDongleWindow.Close();
                        }
                    });
                    break;
            }
        }

        /// <summary>
        /// Clearing the reference lets a later correct password open a new manufacturer window.
        /// </summary>
        private void SftManufacturerWindow_Closed(object sender, EventArgs e)
        {
            sftManufacturerWindow = null;
        }

        /// <summary>
        /// Handles an error or warning text made of a prefix, a colon and the message. Speech runs
        /// on its own thread before the label update is queued. A below-minimum warning is shown in
        /// pink and an above-maximum warning in yellow. Any other warning leaves the label colours
        /// as they were. An ERROR also clears the measurement labels.
        /// </summary>
        private void SftDevice_ErrorOccured(string error)
        {
            if (sftSettings.SpeakErrorMessage)
            {
                new Thread(() =>
                {
                    SolrivioTts solrivioTts = new SolrivioTts();
                    solrivioTts.Speak(error);
                }).Start();
            }

            Dispatcher.BeginInvoke(delegate ()
            {
                if (error.StartsWith("WARNING:"))
                {
                    if (error.StartsWith(SftDevice.MESSAGE_WARNING_BELOW_MINIMUM_G_FORCE))
                    {
                        lastErrorLabel.Background = Brushes.Pink;
                        lastErrorLabel.Foreground = Brushes.Black;
                    } else if (error.StartsWith(SftDevice.MESSAGE_WARNING_ABOVE_MAXIMUM_G_FORCE))
                    {
                        lastErrorLabel.Background = Brushes.Yellow;
                        lastErrorLabel.Foreground = Brushes.Black;
                    }
                }
                else if (error.StartsWith("ERROR:"))
                {
                    lastErrorLabel.Background = Brushes.Red;
                    lastErrorLabel.Foreground = Brushes.White;
                    lastMeasurementLabel.Content = "";
                    lastWidthLabel.Content = "";
                }
                else
                {
                    lastErrorLabel.Background = Brushes.Transparent;
                    lastErrorLabel.Foreground = Brushes.Black;
                }

                // The label shows the part after the first colon. "ERROR:Low Battery" splits into
                // "ERROR" and "Low Battery", so the label shows "Low Battery". Text with a second
                // colon shows only up to it, so the string needs at least one colon followed by
                // text.
                string[] splitError = error.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                lastErrorLabel.Content = splitError[1];
            });
        }

        /// <summary>
        /// Shows a live measurement. The labels and error colours are cleared first, so fields
        /// missing from this reading do not keep old values. The first measurement goes to the
        /// value label and the second to the width label; any further ones are ignored. ReadStats
        /// then asks for the total, which returns as a Stats reply.
        /// </summary>
        private void SftDevice_DisplayMeasurementReceived(Measurement[] measurements)
        {
            Dispatcher.BeginInvoke(delegate ()
            {
                lastMeasurementLabel.Content = "";
                lastWidthLabel.Content = "";
                lastErrorLabel.Content = "";
                lastErrorLabel.Background = Brushes.Transparent;
                lastErrorLabel.Foreground = Brushes.Black;

                for (int i = 0; i < measurements.Length; i++)
                {
                    switch (i)
                    {
                        case 0:
                            lastMeasurementLabel.Content = measurements[i].Value + " " + measurements[i].Unit;
                            break;
                        case 1:
                            lastWidthLabel.Content = measurements[i].Value + " " + measurements[i].Unit;
                            break;
                    }
                }
                sftDevice.ReadStats();
            });
        }

        /// <summary>
        /// Routes each device reply by its kind. response holds the reply's fields, and response[0]
        /// is the main value. Most cases queue their UI work on the dispatcher. The error and
        /// remote-disconnect sounds play on the calling thread, and the two firmware update
        /// messages are shown directly.
        /// </summary>
        private void SftDevice_OnResponseReceived(SftDevice.Response eventType, string[] response)
        {
            switch (eventType)
            {
                case SftDevice.Response.DeviceName:
                    deviceNameTextBox.Dispatcher.BeginInvoke(delegate () {
                        deviceNameTextBox.Text = response[0];
                    });
                    break;
                case SftDevice.Response.SerialNumber:
                    deviceSNTextBlock.Dispatcher.BeginInvoke(delegate () {
                        deviceSNTextBlock.Content = response[0];
                    });
                    break;
                case SftDevice.Response.Version:
                    firmwareVersionTextBlock.Dispatcher.BeginInvoke(delegate () {
                        firmwareVersionTextBlock.Content = response[0];
                    });
                    break;
                case SftDevice.Response.BatteryPercentage:
                    Dispatcher.BeginInvoke(delegate () {
                        // Firmware whose version string contains "1.0.17" sends a single field
                        // that is either CHARGING or a percentage. Other firmware sends the
                        // percentage first and a status in the third field when there are more
                        // than two fields. For example, "80", x, "CHARGED" shows Charged, while
                        // "0" alone shows 0% in white on red.
                        if (sftDevice.GetFirmwareVersion().Contains("1.0.17"))
                        {
                            string batteryPercentage = response[0];
                            if (batteryPercentage == "CHARGING") {
                                PercentageTextBlock.Content = "Charging";
                            }
                            else
                            {
                                PercentageTextBlock.Content = batteryPercentage + "%";

                                if (batteryPercentage.Equals("0"))
                                {
                                    PercentageTextBlock.Foreground = Brushes.White;
                                    PercentageTextBlock.Background = Brushes.Red;
                                }
                                else
                                {
                                    PercentageTextBlock.Foreground = Brushes.Black;
                                    PercentageTextBlock.Background = Brushes.Transparent;
                                }
                            }
                        }
                        else
                        {
                            if (response.Length > 2 && response[2] == "CHARGING")
                            {
                                PercentageTextBlock.Content = "Charging";
                            }
                            else if (response.Length > 2 && response[2] == "CHARGED")
                            {
                                PercentageTextBlock.Content = "Charged";
                            } 
                            else
                            {
                                PercentageTextBlock.Content = response[0] + "%";
                                if (response[0].Equals("0"))
                                {
                                    PercentageTextBlock.Foreground = Brushes.White;
                                    PercentageTextBlock.Background = Brushes.Red;
                                }
                                else
                                {
                                    PercentageTextBlock.Foreground = Brushes.Black;
                                    PercentageTextBlock.Background = Brushes.Transparent;
                                }
                            }
                        }
                    });
                    break;
                case SftDevice.Response.Stats:
                    Dispatcher.BeginInvoke(delegate () {
                        totalMeasurementsLabel.Content = response[0];
                    });
                    break;
                case SftDevice.Response.CalibrationDate:
                    Dispatcher.BeginInvoke(delegate ()
                    {
                        calibrationDateLabel.Content = response[0];

                        // The date must be in dd/MM/yy form, or ParseExact throws. A calibration
                        // date 364 days old stays black, and one 366 days old turns red.
                        DateTime lastCalibrationDate = DateTime.ParseExact(response[0], "dd/MM/yy", CultureInfo.InvariantCulture);

                        if (DateTime.Now.AddYears(-1) <= lastCalibrationDate)
                        {
                            calibrationDateLabel.Foreground = Brushes.Black;
                            calibrationDateLabel.Background = Brushes.Transparent;
                        }
                        else
                        {
                            calibrationDateLabel.Foreground = Brushes.White;
                            calibrationDateLabel.Background = Brushes.Red;
                        }
                    });
                    break;
                case SftDevice.Response.CleanDate:
                    Dispatcher.BeginInvoke(delegate ()
                    {
                        // Runs once per connection and starts the chain that leads to the check
                        // date. If the device was cleaned today, the check date is read at once.
                        // Otherwise the daily clean dialog runs modally first, and the check date
                        // is read only if the device is still connected afterwards. If a clean
                        // dialog is already open, nothing is read.
                        if (cleanDateChecked == false)
                        {
                            DateTime lastCleanDate = DateTime.ParseExact(response[0], "dd/MM/yy", CultureInfo.InvariantCulture);

                            if (DateTime.Now.Date == lastCleanDate.Date)
                            {
                                sftDevice.ReadCheckDate();
                            }
                            else
                            {
                                if (sftDailyClean == null)
                                {
                                    sftDailyClean = new SftDailyClean(sftDevice);
                                    sftDailyClean.Owner = this;
                                    sftDailyClean.ShowDialog();
                                    sftDailyClean = null;
                                    if (sftDevice.GetConnectionState() == ConnectionState.Connected)
                                    {
                                        sftDevice.ReadCheckDate();
                                    }
                                }
                            }
                            cleanDateChecked = true;
                        }
                    });
                    break;
                case SftDevice.Response.CheckDate:
                    Dispatcher.BeginInvoke(delegate ()
                    {
                        // The label is updated on every reply, but the colouring, the button and
                        // the automatic check run only on the first reply per connection.
                        checkDateLabel.Content = response[0];

                        if (checkDateChecked == false)
                        {
                            DateTime lastCheckDate = DateTime.ParseExact(response[0], "dd/MM/yy", CultureInfo.InvariantCulture);

                            if (DateTime.Now.Date == lastCheckDate.Date)
                            {
                                checkDateLabel.Foreground = Brushes.Black;
                                checkDateLabel.Background = Brushes.Transparent;

                                // Just hide the button
                                CheckCalibrationButton.Visibility = Visibility.Hidden;
                            }
                            else
                            {
                                checkDateLabel.Foreground = Brushes.White;
                                checkDateLabel.Background = Brushes.Red;

                                CheckCalibrationButton.Visibility = Visibility.Visible;

                                // The automatic check opens only when the DailyCheck setting is on
                                // and no check window is open yet. SftCheckCalibration_Closed
                                // clears the reference again.
                                if (sftCheckCalibration == null && SftSettings.Default.DailyCheck)
                                {
                                    sftCheckCalibration = new SftCheckCalibration(sftDevice);
                                    sftCheckCalibration.Closed += SftCheckCalibration_Closed;
                                    sftCheckCalibration.Owner = this;
                                    sftCheckCalibration.ShowDialog();
                                }
                            }

                            checkDateChecked = true;
                        }
                    });

                    break;
                case SftDevice.Response.MinimumGForce:
                    Dispatcher.BeginInvoke(delegate ()
                    {
                        // Parses the firmware version from its label, so the Version reply must
                        // already have been shown. An empty or non-version label makes the Version
                        // constructor throw. For example, 1.0.20 keeps the lower limit at 10, and
                        // 1.0.21 allows 5.
                        Version value = new Version(firmwareVersionTextBlock.Content.ToString());

                        MinimumGForceIntegerUpDown.Minimum = 10;

                        // Newer firmware allows a minimum of 5 G
                        if (value.CompareTo(FIRMWARE_VERSION_MINIMUM_5G) >= 0)
                        {
                            MinimumGForceIntegerUpDown.Minimum = 5;
                        }

                        // Setting Value raises MinimumGForceIntegerUpDown_ValueChanged, which
                        // raises the maximum spinner's lower limit to match.
                        MinimumGForceIntegerUpDown.Value = int.Parse(response[0]);
                    });
                    break;
                case SftDevice.Response.MaximumGForce:
                    Dispatcher.BeginInvoke(delegate ()
                    {
                        MaximumGForceIntegerUpDown.Value = int.Parse(response[0]);
                    });
                    break;
                case SftDevice.Response.Password:
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(delegate ()
                    {
                        // Only one manufacturer window exists at a time, and only for a right
                        // password. SftManufacturerWindow_Closed clears the reference.
                        if (sftManufacturerWindow == null && sftDevice.GetPasswordResult() == "1")
                        {
                            // The window is passed this window and opened modeless, which is why
                            // the measurement typing guard checks whether it is active.
                            sftManufacturerWindow = new SftManufacturerWindow(sftDevice, this);
                            sftManufacturerWindow.Closed += SftManufacturerWindow_Closed;
                            sftManufacturerWindow.Show();
                        }
                    });
                    break;
                case SftDevice.Response.ErrorMessage:
                    // The label shows the whole text, prefix included, unlike
                    // SftDevice_ErrorOccured. The measurement labels are cleared only when the
                    // text is exactly "ERROR:Low Battery".
                    sound.PlayErrorSound();

                    Dispatcher.BeginInvoke(delegate ()
                    {
                        lastErrorLabel.Content = response[0];
                        lastErrorLabel.Background = Brushes.Red;
                        lastErrorLabel.Foreground = Brushes.White;

                        if (lastErrorLabel.Content.Equals("ERROR:Low Battery")) {
                            lastMeasurementLabel.Content = "";
                            lastWidthLabel.Content = "";
                        }
                    });
                    break;
                case SftDevice.Response.EventDeviceRemotelyDisconnected:
                    sound.PlayErrorSound();
                    // Stops the advertisement handler from reconnecting to the saved device on its
                    // own. The message box uses the reply text as both message and caption and is
                    // owned through this window's handle.
                    autoConnectOverride = true;

                    Dispatcher.BeginInvoke(delegate ()
                    {
                        SolrivioMessageBox.Show(new SolrivioWindowWrapper(new WindowInteropHelper(this).Handle), response[0],
                            response[0],
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    });
                    break;
                case SftDevice.Response.EventFirmwareUpdateComplete:
                    // Shown directly from the calling thread, not queued through the dispatcher
                    // like the other cases.
                    SolrivioMessageBox.Show(new SolrivioWindowWrapper(new WindowInteropHelper(this).Handle), "Update completed successfully.\nReconnecting to device",
                        "Update completed successfully", MessageBoxButtons.OK);
                    break;
                case SftDevice.Response.EventFirmwareUpdateFailed:
                    SolrivioMessageBox.Show(new SolrivioWindowWrapper(new WindowInteropHelper(this).Handle), "Update failed.\nReconnecting to device", "Update failed",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);

                    break;
            }
        }

        private void SftCheckCalibration_Closed(object? sender, EventArgs e)
        {
            sftCheckCalibration = null;
        }

        /// <summary>
        /// Sets every control for the connection state read when the queued delegate runs, not when
        /// this method is called, so it can be called from any thread. On Disconnected the button
        /// reads Update when the selected entry is named "SFT DFU"; in that case its IsEnabled is
        /// left as it was. The link is turned off, and the once-per-connection flags are cleared.
        /// </summary>
        private void UpdateConnectionState()
        {
            Dispatcher.BeginInvoke(delegate ()
            {
                switch (sftDevice.GetConnectionState())
                {
                    case ConnectionState.Disconnected:
                        ConnectingProgressBar.IsIndeterminate = false;
                        ConnectingProgressBar.Visibility = Visibility.Hidden;
                        if (viewModel.SelectedDeviceComboBoxItem != null && viewModel.SelectedDeviceComboBoxItem.DeviceName == "SFT DFU")
                        {
                            connectButton.Content = "Update";
                        } else
                        {
                            connectButton.Content = "Connect";
                            connectButton.IsEnabled = true;
                        }
                        
                        statusTextBlock.Content = "Disconnected";
                        deviceComboBox.IsEnabled = true;
                        deviceNameTextBox.IsEnabled = false;
                        MinimumGForceIntegerUpDown.IsEnabled = false;
                        MaximumGForceIntegerUpDown.IsEnabled = false;
                        ApplyToDeviceButton.IsEnabled = false;
                        CheckCalibrationMenuItem.IsEnabled = false;
                        CheckCalibrationButton.Visibility = Visibility.Hidden;
                        UpdateFirmwareMenuItem.IsEnabled = false;
                        showLastReadingMenuItem.IsEnabled = false;
                        StartTestButton.IsEnabled = false;

                        lastMeasurementLabel.Content = "";
                        lastWidthLabel.Content = "";
                        lastErrorLabel.Content = "";
                        lastErrorLabel.Foreground = Brushes.Black;
                        lastErrorLabel.Background = Brushes.Transparent;
                        deviceNameTextBox.Text = "";
                        MinimumGForceIntegerUpDown.Value = null;
                        MaximumGForceIntegerUpDown.Value = null;
                        deviceSNTextBlock.Content = "";
                        firmwareVersionTextBlock.Content = "";
                        PercentageTextBlock.Content = "";
                        PercentageTextBlock.Foreground = Brushes.Black;
                        PercentageTextBlock.Background = Brushes.Transparent;
                        checkDateLabel.Content = "";
                        checkDateLabel.Foreground = Brushes.Black;
                        checkDateLabel.Background = Brushes.Transparent;
                        calibrationDateLabel.Content = "";
                        calibrationDateLabel.Foreground = Brushes.Black;
                        calibrationDateLabel.Background = Brushes.Transparent;
                        totalMeasurementsLabel.Content = "";
                        totalMeasurementsLabel.Foreground = Brushes.Black;
                        totalMeasurementsLabel.Background = Brushes.Transparent;

                        GForceCheckBox.IsEnabled = false;
                        PeakWidthCheckBox.IsEnabled = false;
                        KgfCheckBox.IsEnabled = false;

                        LinkEnableButton.IsEnabled = false;

                        checkDateChecked = false;
                        cleanDateChecked = false;

                        DisableLink();
                        break;
                    case ConnectionState.Connecting:
                        ConnectingProgressBar.IsIndeterminate = true;
                        ConnectingProgressBar.Visibility = Visibility.Visible;
                        // While connecting, the button reads Disconnect, so the user can cancel
                        // the attempt.
                        connectButton.Content = "Disconnect";
                        connectButton.IsEnabled = true;
                        statusTextBlock.Content = "Connecting";
                        deviceComboBox.IsEnabled = false;

                        CheckCalibrationMenuItem.IsEnabled = false;
                        UpdateFirmwareMenuItem.IsEnabled = false;
                        showLastReadingMenuItem.IsEnabled = false;
                        StartTestButton.IsEnabled = false;
                        break;
                    case ConnectionState.Connected:
                        ConnectingProgressBar.IsIndeterminate = false;
                        ConnectingProgressBar.Visibility = Visibility.Hidden;
                        statusTextBlock.Content = "Connected";
                        deviceComboBox.IsEnabled = false;
                        sound.PlayNotificationSound();

                        connectButton.Content = "Disconnect";
                        connectButton.IsEnabled = true;
                        deviceNameTextBox.IsEnabled = true;
                        MinimumGForceIntegerUpDown.IsEnabled = true;
                        MaximumGForceIntegerUpDown.IsEnabled = true;
                        ApplyToDeviceButton.IsEnabled = true;

                        CheckCalibrationMenuItem.IsEnabled = true;
                        UpdateFirmwareMenuItem.IsEnabled = true;
                        showLastReadingMenuItem.IsEnabled = true;
                        StartTestButton.IsEnabled = true;

                        GForceCheckBox.IsEnabled = true;
                        PeakWidthCheckBox.IsEnabled = true;
                        KgfCheckBox.IsEnabled = true;

                        LinkEnableButton.IsEnabled = true;

                        // These requests go out in this order. The firmware version is requested
                        // before the minimum G force, whose handler parses the version label. The
                        // clean date comes last and starts the clean-then-check chain. Each reply
                        // lands in SftDevice_OnResponseReceived.
                        sftDevice.ReadDeviceName();
                        sftDevice.ReadSerialNumber();
                        sftDevice.ReadFirmwareVersion();
                        sftDevice.ReadBatteryPercentage();
                        sftDevice.ReadStats();
                        sftDevice.ReadCalibrationDate();
                        sftDevice.ReadMinimumGForce();
                        sftDevice.ReadMaximumGForce();
                        sftDevice.ReadMinimumPeakWidth();
                        sftDevice.ReadMaximumPeakWidth();
                        sftDevice.ReadCleanDate();
                        break;
                }
            });
        }

        private void SftDevice_OnConnectionStateChanged(ConnectionState connectionState)
        {
            UpdateConnectionState();
        }

        

        /// <summary>
        /// Merges an advertisement into the list by MAC address. Only a newly added entry can
        /// trigger automatic selection and connection, so an entry already listed, such as the one
        /// added on load, is only updated. Manufacturer data that is empty leaves ButtonPressed
        /// unchanged.
        /// </summary>
        private void BluetoothDongle_OnAdvertisementReceivedHandler(SolrivioBleAdvReport report)
        {
            Dispatcher.BeginInvoke(delegate ()
            {
                bool alreadyExists = false;
                for (int i = 0; i < viewModel.DeviceComboBoxItems.Count; i++)
                {
                    if (viewModel.DeviceComboBoxItems[i].MacAddress == report.macAddress)
                    {
                        viewModel.DeviceComboBoxItems[i].Rssi = report.rssi;
                        viewModel.DeviceComboBoxItems[i].DeviceName = report.deviceName;
                        if (report.manufacturerData.Length > 0)
                        {
                            viewModel.DeviceComboBoxItems[i].ButtonPressed = report.manufacturerData[0];
                        }
                        viewModel.DeviceComboBoxItems[i].LastUpdated = DateTime.Now;
                        alreadyExists = true;
                        break;
                    }
                }

                if (alreadyExists == false)
                {
                    DeviceComboBoxItem deviceComboBoxItem = new DeviceComboBoxItem();
                    deviceComboBoxItem.MacAddress = report.macAddress;
                    deviceComboBoxItem.DeviceName = report.deviceName;
                    deviceComboBoxItem.Rssi = report.rssi;
                    if (report.manufacturerData.Length > 0)
                    {
                        deviceComboBoxItem.ButtonPressed = report.manufacturerData[0];
                    }
                    deviceComboBoxItem.LastUpdated = DateTime.Now;
                    viewModel.DeviceComboBoxItems.Add(deviceComboBoxItem);

                    // Auto-selection needs no remote disconnect to have happened, a name other
                    // than "SFT DFU", and the MAC saved in settings. Selecting the entry raises
                    // SelectionChanged, which refreshes the controls. The connection itself starts
                    // only when auto connect is ticked.
                    if (autoConnectOverride == false && deviceComboBoxItem.DeviceName != "SFT DFU" && deviceComboBoxItem.MacAddress == sftSettings.DeviceMacAddress)
                    {
                        deviceComboBox.SelectedItem = deviceComboBoxItem;
                        if (AutoConnectCheckBox.IsChecked == true)
                        {
                            deviceComboBox.IsEnabled = false;
                            sftDevice.Connect(sftSettings.DeviceMacAddress);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Updates the matching entry directly on the calling thread. An unknown MAC is ignored
        /// rather than added. The sbyte value is widened to int.
        /// </summary>
        private void SftDevice_OnRssiChanged(string macAddress, sbyte rssi)
        {
            for (int i = 0; i < viewModel.DeviceComboBoxItems.Count; i++)
            {
                if (viewModel.DeviceComboBoxItems[i].MacAddress == macAddress)
                {
                    viewModel.DeviceComboBoxItems[i].Rssi = rssi;
                    viewModel.DeviceComboBoxItems[i].LastUpdated = DateTime.Now;
                    break;
                }
            }
        }

        /// <summary>
        /// Chooses the action from the button text that UpdateConnectionState set. Connect does
        /// nothing without a selection; with one, it connects and saves the MAC and name, which the
        /// advertisement handler later uses for auto-connect. Disconnect simply disconnects.
        /// </summary>
        private void connectButton_Click(object sender, RoutedEventArgs e)
        {
            if (connectButton.Content.ToString() == "Connect")
            {
                if (viewModel.SelectedDeviceComboBoxItem != null)
                {
                    sftDevice.Connect(viewModel.SelectedDeviceComboBoxItem.MacAddress);

                    // Save device mac address and name
                    SftSettings settings = SftSettings.Default;
                    settings.DeviceMacAddress = viewModel.SelectedDeviceComboBoxItem.MacAddress;
                    settings.DeviceName = viewModel.SelectedDeviceComboBoxItem.DeviceName;
                    settings.Save();

                    deviceComboBox.IsEnabled = false;
                }
            }
            else if (connectButton.Content.ToString() == "Disconnect")
            {
                sftDevice.Disconnect();
            } else if (connectButton.Content.ToString() == "Update")
            {
                // Holding Left Alt lets the user pick a firmware package from firmware\sft under
                // the process's current directory, not necessarily the program's folder. Without
                // Alt, "latest" is passed and the device list is emptied.
                if (Keyboard.IsKeyDown(Key.LeftAlt) == true)
                {
                    Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();

                    // Set filter for file extension
                    string currentFolder = Path.Combine(Environment.CurrentDirectory, "firmware\\sft");
                    openFileDialog.InitialDirectory = currentFolder;
                    openFileDialog.Filter = "firmware files|sft_*.zip";

                    // Display OpenFileDialog by calling ShowDialog method 
                    Nullable<bool> result = openFileDialog.ShowDialog();

                    if (result == true)
                    {
                        sftDevice.CompleteDfu(viewModel.SelectedDeviceComboBoxItem.MacAddress, openFileDialog.FileName);
                    }
                }
                else
                {
                    sftDevice.CompleteDfu(viewModel.SelectedDeviceComboBoxItem.MacAddress, "latest");

                    // Clear device combo box
                    viewModel.DeviceComboBoxItems.Clear();
                }
                }
        }

        private void showLogMenuItem_Click(object sender, RoutedEventArgs e)
        {
            solrivioLog.ShowLogWindow(this);
        }

        /// <summary>
        /// Keeps at most one graph window; LastMeasurementWindow_Closed clears the reference so a
        /// later click opens a new one.
        /// </summary>
        private void showLastReadingMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (lastMeasurementWindow == null)
            {
                lastMeasurementWindow = new SftGraphWindow(sftDevice);
                lastMeasurementWindow.Closed += LastMeasurementWindow_Closed;
                lastMeasurementWindow.Show();
            }
        }

        /// <summary>
        /// True from the moment the graph window opens until its Closed event clears the field.
        /// </summary>
        public bool isGraphWindowOpen()
        {
            return lastMeasurementWindow != null;
        }

        private void LastMeasurementWindow_Closed(object? sender, EventArgs e)
        {
            lastMeasurementWindow = null;
        }

        /// <summary>
        /// Writes the name and both G force limits to the device as strings. It needs a selected
        /// entry, and it also renames that entry, so the list shows the new name straight away. The
        /// button is enabled only while connected.
        /// </summary>
        private void ApplyToDeviceButton_Click(object sender, RoutedEventArgs e)
        {
            sftDevice.WriteDeviceName(deviceNameTextBox.Text);

            // to keep up to date with device combo box
            viewModel.SelectedDeviceComboBoxItem.DeviceName = deviceNameTextBox.Text;

            sftDevice.WriteMinimumGForce(MinimumGForceIntegerUpDown.Value.ToString());

            sftDevice.WriteMaximumGForce(MaximumGForceIntegerUpDown.Value.ToString());

            SolrivioMessageBox.Show(new SolrivioWindowWrapper(new WindowInteropHelper(this).Handle), "Settings applied to SFT");
        }

        /// <summary>
        /// Turning the link off also drops Topmost and restarts the Zig Zag count, so the next
        /// enable begins a fresh group.
        /// </summary>
        private void DisableLink()
        {
            LinkEnableButton.Content = "Enable";
            LinkStackPanel.Visibility = Visibility.Hidden;
            Topmost = false;
            zigZagCount = 0;
        }

        /// <summary>
        /// Topmost keeps this window visible above the program that receives the typed values. The
        /// Zig Zag count is kept as it was.
        /// </summary>
        private void EnableLink()
        {
            LinkEnableButton.Content = "Disable";
            LinkStackPanel.Visibility = Visibility.Visible;
            Topmost = true;
        }

        /// <summary>
        /// The group size only applies to Zig Zag, the third output format.
        /// </summary>
        private void UpdateOutputFormat()
        {
            // Collapsed, unlike Hidden, also gives up the panel's space in the layout.
            GroupSizeStackPanel.Visibility = LinkOutputFormatComboBox.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Types the values, without their units and with Tab between them, into the program that
        /// has focus, then the output format's key: Enter; Tab; or for Zig Zag Tab, except Enter
        /// after every LinkGroupSize-th reading.
        /// </summary>
        private void TypeMeasurement(Measurement[] measurements)
        {
            // With the values "42" and "3" and the Enter format, the keystrokes are 42, Tab, 3,
            // Enter.
            for (int i = 0; i < measurements.Length; i++)
            {
                if (i > 0)
                {
                    keyboardSimulator.Keyboard.KeyPress(VirtualKeyCode.TAB);
                }
                keyboardSimulator.Keyboard.TextEntry(measurements[i].Value);
            }

            switch (LinkOutputFormatComboBox.SelectedIndex)
            {
                case 0:
                    keyboardSimulator.Keyboard.KeyPress(VirtualKeyCode.RETURN);
                    break;
                case 1:
                    keyboardSimulator.Keyboard.KeyPress(VirtualKeyCode.TAB);
                    break;
                // With a group size of 3, the first two readings end with Tab and the third ends
                // with Enter, which resets the count. A group size of 0 or 1 gives Enter after
                // every reading.
                case 2:
                    zigZagCount++;
                    if (zigZagCount >= sftSettings.LinkGroupSize)
                    {
                        zigZagCount = 0;
                        keyboardSimulator.Keyboard.KeyPress(VirtualKeyCode.RETURN);
                    }
                    else
                    {
                        keyboardSimulator.Keyboard.KeyPress(VirtualKeyCode.TAB);
                    }
                    break;
            }
        }

        /// <summary>
        /// Toggles on the button text, which is also the state that the measurement guard reads.
        /// </summary>
        private void LinkEnableButton_Click(object sender, RoutedEventArgs e)
        {
            if (LinkEnableButton.Content.ToString() == "Enable")
            {
                EnableLink();
            }
            else
            {
                DisableLink();
            }
        }
        /// <summary>
        /// Returns the selected MAC as a one-element array, or an empty array when nothing is
        /// selected.
        /// </summary>
        private string[] GetSelectedDevices()
        {
            if (viewModel.SelectedDeviceComboBoxItem != null)
            {
                return new string[] { viewModel.SelectedDeviceComboBoxItem.MacAddress };
            }

            return new string[0];
        }

        private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Holding A while clicking About opens the admin password prompt instead of the About
            // dialog. It needs a selected, connected device. The entered text is sent after the
            // PASS, prefix, and the reply is handled in the Password case.
            if (Keyboard.IsKeyDown(Key.A) == true)
            {
                // Enter admin mode
                if (GetSelectedDevices().Length > 0 && sftDevice.GetConnectionState() == ConnectionState.Connected)
                {
                    SftPasswordPrompt passwordPrompt = new SftPasswordPrompt();

                    passwordPrompt.Owner = this;

                    passwordPrompt.ShowDialog();

                    sftDevice.SendGenericCommand(COMMAND_SEND_PASSWORD + passwordPrompt.GetEnteredPassword());
                }
                else
                {
                    MessageBox.Show("Device not connected");
                }
            }
            else
            {
                SftAbout sftAbout = new SftAbout();
                sftAbout.Owner = this;
                sftAbout.ShowDialog();
            }
        }

        /// <summary>
        /// Refreshes the controls, so the connect button switches between Connect and Update when a
        /// "SFT DFU" entry is chosen or left.
        /// </summary>
        private void DeviceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateConnectionState();
        }

        private void LinkOutputFormatComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // With no selection, the index -1 wraps to 255 when cast to byte in the default
            // unchecked context.
            sftSettings.LinkOutputFormat = (byte)LinkOutputFormatComboBox.SelectedIndex;
            sftSettings.Save();

            UpdateOutputFormat();
        }

        private void GroupSizeIntegerUpDown_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Saved only when the spinner holds a value. The byte cast wraps values above 255, so
            // 300 is stored as 44.
            if (LinkGroupSizeIntegerUpDown.Value.HasValue)
            {
                sftSettings.LinkGroupSize = (byte)LinkGroupSizeIntegerUpDown.Value.Value;
                sftSettings.Save();
            }
        }

        private void AutoConnectCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            sftSettings.AutoConnect = true;
            sftSettings.Save();
        }

        private void AutoConnectCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            sftSettings.AutoConnect = false;
            sftSettings.Save();
        }

        /// <summary>
        /// Starts a new Zig Zag group, so the next reading is counted as the first of its group.
        /// </summary>
        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            zigZagCount = 0;
        }

        private void UpdateFirmwareMenuItem_Click(object sender, RoutedEventArgs e)
        {
                // Asks for confirmation first. The package is then chosen from firmware\sft, and
                // StartDfu is given only the file name.
                System.Windows.Forms.DialogResult dialogResult = SolrivioMessageBox.Show(new SolrivioWindowWrapper(new WindowInteropHelper(this).Handle), "Are you sure you want to update the firmware?", "Firmware Update", MessageBoxButtons.YesNo);

                if (dialogResult == System.Windows.Forms.DialogResult.Yes)
                {
                    Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();

                    // Set filter for file extension
                    string currentFolder = Path.Combine(Environment.CurrentDirectory, "firmware\\sft");
                    openFileDialog.InitialDirectory = currentFolder;
                    openFileDialog.Filter = "firmware files|sft_*.zip";

                    // Display OpenFileDialog by calling ShowDialog method 
                    Nullable<bool> result = openFileDialog.ShowDialog();

                    if (result == true)
                    {
                        GetSelectedDevices();
                        sftDevice.StartDfu(openFileDialog.FileName);
                    }
                }
        }

        /// <summary>
        /// Changing the link value restarts the Zig Zag group.
        /// </summary>
        private void LinkValueComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            zigZagCount = 0;
        }

        private void CheckCalibrationMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Opens a new modal check each time. GetResult is called after the dialog closes, and
            // its value is not kept.
            SftCheckCalibration sftCheckCalibration = new SftCheckCalibration(sftDevice);
            sftCheckCalibration.Owner = this;
            sftCheckCalibration.ShowDialog();
            sftCheckCalibration.GetResult();
        }

        private void ExitMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void QuickStartMenuItem_Click(object sender, RoutedEventArgs e)
        {
            SftQuickStartWindow sftQuickStartWindow = new SftQuickStartWindow();
            sftQuickStartWindow.Owner = this;
            sftQuickStartWindow.ShowDialog();
        }

        private void CheckForUpdatesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Update update = new Update();
            update.Start();
        }

        private void BookCalibrationButton_Click(object sender, RoutedEventArgs e)
        {
            CalibrationWindow calibrationWindow = new CalibrationWindow();
            calibrationWindow.Owner = this;
            calibrationWindow.ShowDialog();
        }

        private void StartTestButton_Click(object sender, RoutedEventArgs e)
        {
            sftDevice.StartTest();
        }

        private void SpeakMeasurementCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            sftSettings.SpeakMeasurement = true;
            sftSettings.Save();
        }

        private void SpeakMeasurementCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            sftSettings.SpeakMeasurement = false;
            sftSettings.Save();
        }

        private void SpeakErrorMessageCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            sftSettings.SpeakErrorMessage = true;
            sftSettings.Save();
        }

        private void SpeakErrorMessageCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            sftSettings.SpeakErrorMessage = false;
            sftSettings.Save();
        }

        private void MaximumGForceIntegerUpDown_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Keeps the minimum at least one increment below the maximum. A maximum of 50 with an
            // increment of 1 caps the minimum at 49. A null value makes the limit null through
            // lifted nullable arithmetic.
            MinimumGForceIntegerUpDown.Maximum = MaximumGForceIntegerUpDown.Value - MaximumGForceIntegerUpDown.Increment;
        }

        private void MinimumGForceIntegerUpDown_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // The mirror rule: a minimum of 10 with an increment of 1 gives the maximum a lower
            // limit of 11.
            MaximumGForceIntegerUpDown.Minimum = MinimumGForceIntegerUpDown.Value + MinimumGForceIntegerUpDown.Increment;
        }

        private void CheckCalibrationButton_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing while a check window is already open, whether it was opened here or by
            // the CheckDate reply.
            if (sftCheckCalibration == null)
            {
                sftCheckCalibration = new SftCheckCalibration(sftDevice);
                sftCheckCalibration.Closed += SftCheckCalibration_Closed;
                sftCheckCalibration.Owner = this;
                sftCheckCalibration.ShowDialog();
            }
        }

        private void DailyCheckCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            sftSettings.DailyCheck = true;
            sftSettings.Save();
        }

        private void DailyCheckCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            sftSettings.DailyCheck = false;
            sftSettings.Save();
        }

        private void deviceSNTextBlock_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the serial number copies its text to the clipboard.
            System.Windows.Clipboard.SetText(deviceSNTextBlock.Content.ToString());
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {

            // Writes the modifiers, the system key and the key to the console for each key press,
            // and does nothing else.
            Console.WriteLine(e.KeyboardDevice.Modifiers);
            Console.WriteLine(e.SystemKey);
            Console.WriteLine(e.Key);
            Console.WriteLine("");
        }

        /// <summary>
        /// The global hook is released while the modal settings dialog is open, so hot key presses
        /// there do not start tests. It is created again afterwards, so a changed hot key takes
        /// effect. The field is non-null only during ShowDialog, which the typing guard relies on.
        /// </summary>
        private void SettingsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            sftSettingsWindow = new SftSettingsWindow();
            sftSettingsWindow.Owner = this;
            Unsubscribe();
            sftSettingsWindow.ShowDialog();
            sftSettingsWindow = null;
            Subscribe();
        }

        /// <summary>
        /// Shared by the Checked and Unchecked events of all three output checkboxes; it rebuilds
        /// and sends the mask.
        /// </summary>
        private void SftValueCheckBox_CheckChanged(object sender, RoutedEventArgs e)
        {
            GenerateMask();
        }
    }
}
