/*
 * Drives a single SFT device over a BluetoothDongle. The public Read and Write methods send short
 * CRLF-terminated text commands to the connected address. BluetoothDongle_OnCharacteristicChanged
 * collects notification bytes in rx_buffer until it holds either a full text line or a
 * length-prefixed binary frame. Text lines go to ProcessReceivedCommand, which matches them by
 * prefix and raises ResponseReceived, the measurement events or ErrorOccured; binary frames go to
 * ProcessBinaryReceivedCommand for raw ADC samples. Start must run first, since only it subscribes
 * to the dongle events, and Connect stores the address every handler filters on. Firmware update
 * is a hand-off: StartDfu asks the device to reboot, and its boot event runs nrfutil on the UI
 * dispatcher and then reconnects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Threading;
using DradaZa.DradaZaLib;
using static DradaZa.Sft.SftDevice;
using Timer = System.Timers.Timer;

namespace DradaZa.Sft;

/// <summary>
/// Marked Windows-only because it shows WPF message boxes and posts work to
/// Application.Current.Dispatcher during a firmware update.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class SftDevice
{
    /// <summary>
    /// Receives the parsed SftMeasurement for every measurement reply, whether or not it carries a
    /// warning or error field.
    /// </summary>
    public delegate void RawMeasurementDelegate(SftMeasurement measurement);

    /// <summary>
    /// Raised for readings with no fifth field and for readings whose fifth field starts with
    /// "WARNING"; carries only the values selected by measurementMask.
    /// </summary>
    public delegate void SftMeasurementDelegate(Measurement[] measurements);

    /// <summary>
    /// Raised only for readings with exactly four fields, so warned or failed readings are never
    /// recorded.
    /// </summary>
    public delegate void SftRecordMeasurementDelegate(Measurement[] measurements);

    /// <summary>
    /// Payload is the fifth '|' field of a measurement reply, for example a "WARNING:" or "ERROR:"
    /// text.
    /// </summary>
    public delegate void ErrorOccuredDelegate(String error);

    /// <summary>
    /// The string array is null for Password and the firmware update results. Otherwise it holds
    /// either the single value after the comma or, for battery, stats and calibration points, the
    /// '|'-separated fields.
    /// </summary>
    public delegate void ResponseReceivedDelegate(Response eventType, String[] response);

    public delegate void ConnectionStateChangedDelegate(DradaZaLib.BluetoothDongle.ConnectionState
        connectionState);

    public static readonly string MESSAGE_LEVEL_ERROR = "ERROR:";

    public static readonly string MESSAGE_WARNING_BELOW_MINIMUM_G_FORCE = "WARNING:Below Minimum G-Force";
    public static readonly string MESSAGE_WARNING_ABOVE_MAXIMUM_G_FORCE = "WARNING:Above Maximum G-Force";
    /// <summary>
    /// Bits are tested in GenerateMeasurement, using the MeasurementType values as the bit
    /// argument. The mask starts at 0 until SetMeasurementMask is called.
    /// </summary>
    private int measurementMask = 0;

    /// <summary>
    /// The numeric values 0, 1 and 2 are used as bit arguments against measurementMask, so
    /// reordering these members changes which mask bits select which value.
    /// </summary>
    public enum MeasurementType
    {
        gForce,
        peakWidth,
        kgf
    }

    /// <summary>
    /// Samples decoded little-endian from a binary "raw" frame, or an empty array when the device
    /// answers "raw,NA".
    /// </summary>
    public delegate void RawSampleDataDelegate(ushort[] adcValues);

    public event RawMeasurementDelegate RawMeasurementReceived;
    public event SftMeasurementDelegate DisplayMeasurementReceived;
    public event SftRecordMeasurementDelegate RecordMeasurementReceived;

    /// <summary>
    /// Cap for the displayed kgf; above it SftMeasurement shows "&gt; 4.00" instead of the number.
    /// </summary>
    const double MAXIMUM_KGF = 4.0;

    public event ErrorOccuredDelegate ErrorOccured;
    public event ResponseReceivedDelegate ResponseReceived;
    public event ConnectionStateChangedDelegate ConnectionStateChanged;
    public event RawSampleDataDelegate RawSampleDataReceived;

    /// <summary>
    /// Holds bytes across notifications until a frame completes. When 10240 bytes are reached
    /// without a frame, the index wraps to 0 and the buffered content is discarded.
    /// </summary>
    byte[] rx_buffer = new byte[10240];
    /// <summary>
    /// Holds only the size of the most recent notification, used for logging.
    /// </summary>
    int totalReceivedBytes = 0;
    /// <summary>
    /// Number of buffered bytes and also the next write position. It is reset to 0 after each
    /// dispatched frame and on Connecting or Disconnected.
    /// </summary>
    int rx_buffer_index = 0;

    #region Response Constants

    /// <summary>
    /// These prefixes are matched with CheckEventResponseCommand, a plain prefix test with no comma
    /// rule.
    /// </summary>
    private const string RESPONSE_ERROR = "ERROR:";
    private const string RESPONSE_WARNING = "WARNING:";
    private const string RESPONSE_INFO = "INFO:";
    private const string RESPONSE_EVENT = "EVENT:";
    /// <summary>
    /// The shutdown and DFU events are whole lines but are still matched as prefixes, so trailing
    /// text after them is ignored.
    /// </summary>
    private const string RESPONSE_EVENT_MANUAL_SHUTDOWN = "EVENT:DEVICE REMOTELY DISCONNECTED";
    private const string RESPONSE_EVENT_BOOTING_INTO_DFU = "EVENT:BOOTING INTO DFU";
    private const string RESPONSE_EVENT_BATTERY = "EVENT:BATTERY";
    private const string RESPONSE_MEASUREMENT = "MEASUREMENT:";

    #endregion

    #region Command Constants

    /// <summary>
    /// Lowercase commands are read requests; the device answers "&lt;command&gt;,&lt;value&gt;",
    /// which CheckReadResponseCommand recognises. "gos" is also the prefix of the AdcReading reply.
    /// </summary>
    private const string COMMAND_START_TEST = "go";
    private const string COMMAND_ADC_READING = "gos";

    /// <summary>
    /// A line starting with "PASS," stores the text after the comma in password.
    /// </summary>
    private const string RESPONSE_PASSWORD = "PASS,";
    private const string COMMAND_READ_SERIAL_NUMBER = "s";
    private const string COMMAND_READ_CALIBRATION_DATE = "d";
    private const string COMMAND_READ_CHECK_DATE = "cd";
    /// <summary>
    /// Write commands end with a comma; the caller's value is appended after it, followed by
    /// COMMAND_END.
    /// </summary>
    private const string COMMAND_WRITE_CHECK_DATE = "CD,";
    private const string COMMAND_READ_CLEAN_DATE = "cld";
    private const string COMMAND_WRITE_CLEAN_DATE = "CLD,";

    private const string COMMAND_READ_MULTIPLIER = "m";
    private const string COMMAND_READ_CALIBRATION_POINT_ONE = "cp1";
    private const string COMMAND_READ_CALIBRATION_POINT_TWO = "cp2";
    private const string COMMAND_READ_CALIBRATION_POINT_THREE = "cp3";
    private const string COMMAND_READ_DEVICE_NAME = "dn";
    private const string COMMAND_WRITE_DEVICE_NAME = "DN,";
    private const string COMMAND_READ_MINIMUM_GFORCE = "mig";
    private const string COMMAND_WRITE_MINIMUM_GFORCE = "MIG,";
    private const string COMMAND_READ_MAXIMUM_GFORCE = "mag";
    private const string COMMAND_WRITE_MAXIMUM_GFORCE = "MAG,";
    private const string COMMAND_READ_MINIMUM_PEAK_WIDTH = "miw";
    private const string COMMAND_WRITE_MINIMUM_PEAK_WIDTH = "MIW,";
    private const string COMMAND_READ_MAXIMUM_PEAK_WIDTH = "maw";
    private const string COMMAND_WRITE_MAXIMUM_PEAK_WIDTH = "MAW,";
    private const string COMMAND_READ_LICENCE_KEY = "lk";
    private const string COMMAND_WRITE_LICENCE_KEY = "LK,";
    private const string COMMAND_READ_STATS = "st";

    private const string COMMAND_READ_VERSION = "v";
    private const string COMMAND_READ_BATTERY_PERCENTAGE = "b";

    private const string COMMAND_READ_LAST_MEASUREMENT = "lm";

    private const string COMMAND_READ_RAW = "raw"; // show the raw ADC samples from the last test

    private const string COMMAND_READ_MCU_TEMPERATURE = "t";
    
    /// <summary>
    /// Appended to every outgoing command. Incoming text lines end with the same pair, which the
    /// receive handler uses to detect line ends.
    /// </summary>
    private const string COMMAND_END = "\r\n";

    #endregion

    private BluetoothDongle bluetoothDongle;

    SolrivioLog solrivioLog;
    /// <summary>
    /// Guards Start and Stop so the dongle handlers are subscribed at most once.
    /// </summary>
    private bool started = false;

    /// <summary>
    /// Set by StartDfu, then consumed and cleared by the booting-into-DFU handler. While it is null
    /// that event does nothing.
    /// </summary>
    private string firmwareFile;

    /// <summary>
    /// Restarted on every received byte. With the default AutoReset it fires every second after the
    /// last byte, logging a stall while a partial frame remains buffered.
    /// </summary>
    System.Timers.Timer rxTimeoutTimer;

    /// <summary>
    /// Address of the current or pending connection; null means no device. Connect acts only when
    /// it is null, every send targets it, and the connection and notification handlers ignore other
    /// addresses.
    /// </summary>
    private string deviceMacAddress;
    private string deviceName;
    BluetoothDongle.ConnectionState connectionState = BluetoothDongle.ConnectionState.Disconnected;

    /// <summary>
    /// One-shot 10 s timer started by Connect. If Connected does not arrive first, Disconnect
    /// abandons the attempt.
    /// </summary>
    System.Timers.Timer connectTimeoutTimer;

    /// <summary>
    /// Holds the text of the last "PASS," line; GetPasswordResult returns it.
    /// </summary>
    string password = "";

    /// <summary>
    /// Filled from the "v," reply and cleared on disconnect.
    /// </summary>
    private string firmwareVersion;

    /// <summary>
    /// Persisted settings: each serial number reply stores the number and saves, and
    /// GetSavedMacAddress reads the stored address.
    /// </summary>
    SftSettings sftSettings = SftSettings.Default;

    /// <summary>
    /// Holds one reading as display strings, with kgf derived from g-force when it is built.
    /// </summary>
    public class SftMeasurement
    {
        /// <summary>
        /// Formats with the current culture, so the decimal separator follows the machine. Example:
        /// gForce 50 gives "50.0" and kgf about "3.45"; gForce 60 gives kgf about 5.10, which
        /// exceeds MAXIMUM_KGF and becomes "&gt; 4.00".
        /// </summary>
        public SftMeasurement(float gForce, float peakWidth, string floor, string raw)
        {
            GForce = gForce.ToString("F1");
            PeakWidth = peakWidth.ToString("F2");
            var kgf = gforceToKgf(gForce);
            if (kgf > MAXIMUM_KGF)
            {
                Kgf = "> " + MAXIMUM_KGF.ToString("F2");
            }
            else
            {
                Kgf = kgf.ToString("F2");
            }

            Floor = floor;
            Raw = raw;
        }

        /// <summary>
        /// Computes kgf = (0.0342·g + 0.045)^2.2. Example: g = 50 gives 1.71 + 0.045 = 1.755, and
        /// 1.755^2.2 ≈ 3.45.
        /// </summary>
        public static float gforceToKgf(float gForce)
        {
            return (float)Math.Pow((0.0342f * gForce + 0.045f), 2.2f);
        }

        /// <summary>
        /// Inverse of gforceToKgf, computing (kgf^(1/2.2) − 0.045) / 0.0342. Example: 3.45^(1/2.2)
        /// ≈ 1.7557, minus 0.045 gives 1.7107, divided by 0.0342 gives about 50.
        /// </summary>
        public static float kgfTogforce(float kgf)
        {
            return (float)(Math.Pow(kgf, (1 / 2.2f)) - 0.045f) / 0.0342f;
        }

        public string GForce { get; set; }
        public string PeakWidth { get; set; }

        public string Kgf { get; set; }

        public string Floor { get; set; }

        public String Raw { get; set; }
    }

    /// <summary>
    /// Replaced on every parsed measurement reply, including those that carry a warning or error.
    /// </summary>
    private SftMeasurement lastMeasurement;

    /// <summary>
    /// Holds the fifth field of the latest measurement reply, or null after a reading without one.
    /// </summary>
    private string lastError;
    public SftMeasurement Measurement => lastMeasurement;

    /// <summary>
    /// Kinds passed through ResponseReceived. DeviceName through Version match the read replies;
    /// EventFirmwareUpdateComplete and EventFirmwareUpdateFailed are raised by the DFU handler
    /// rather than parsed from device text.
    /// </summary>
    public enum Response
    {
        ErrorMessage,
        WarningMessage,
        InfoMessage,

        EventDeviceRemotelyDisconnected,
        EventBootingIntoDfu,
        EventFirmwareUpdateComplete,
        EventFirmwareUpdateFailed,

        DeviceName,
        SerialNumber,
        BatteryPercentage,
        Stats,
        CalibrationDate,
        CheckDate,
        CleanDate,
        LastReading,
        AdcReading,
        Password,
        MinimumGForce,
        MaximumGForce,
        MinimumPeakWidth,
        MaximumPeakWidth,
        CalibrationPointOne,
        CalibrationPointTwo,
        CalibrationPointThree,
        LicenseKey,
        McuTemperature,

        Version
    };

    /// <summary>
    /// Re-raise dongle advertisements, filtered in BluetoothDongle_AdvertisementReceivedHandler,
    /// and RSSI changes, which are not filtered.
    /// </summary>
    internal event DradaZaLib.BluetoothDongle.SOLRIVIOBleAdvReportDelegate AdvertisementReceivedHandler;
    internal event DradaZaLib.BluetoothDongle.OnRssiChangedDelegate RssiChanged;

    /// <summary>
    /// Takes effect from the next measurement reply; readings already delivered are not
    /// regenerated.
    /// </summary>
    public void SetMeasurementMask(int mask)
    {
        measurementMask = mask;
    }

    /// <summary>
    /// Creates the timers but subscribes to no dongle event; Start does that and also sets the
    /// receive timer interval.
    /// </summary>
    public SftDevice(BluetoothDongle bluetoothDongle)
    {
        Global.Start();
        solrivioLog = Global.GetLog();
        this.bluetoothDongle = bluetoothDongle;
        this.rxTimeoutTimer = new System.Timers.Timer();

        connectTimeoutTimer = new System.Timers.Timer();
        connectTimeoutTimer.AutoReset = false;
        connectTimeoutTimer.Elapsed += ConnectTimeoutTimer_Elapsed;
    }

    /// <summary>
    /// Runs on a timer thread. Because Disconnect clears deviceMacAddress, a Connected report that
    /// arrives later for that address fails the address filter and is ignored.
    /// </summary>
    private void ConnectTimeoutTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        Disconnect();
    }

    public string GetMacAddress()
    {
        return deviceMacAddress;
    }

    public string GetDeviceName()
    {
        return deviceName;
    }

    public string GetSavedMacAddress()
    {
        return sftSettings.DeviceMacAddress;
    }

    public bool IsStarted()
    {
        return started;
    }

    /// <summary>
    /// Returns false without doing anything when already started. Otherwise it wires the receive
    /// timer and the four dongle events.
    /// </summary>
    public bool Start()
    {
        if (!started)
        {
            rxTimeoutTimer.Interval = 1000;
            // Attached here and removed in Stop, so repeated Start and Stop calls never stack
            // handlers.
            rxTimeoutTimer.Elapsed += RxTimeoutTimer_Elapsed;

            bluetoothDongle.AdvertisementReceivedHandler += BluetoothDongle_AdvertisementReceivedHandler;
            bluetoothDongle.OnCharacteristicChanged += BluetoothDongle_OnCharacteristicChanged;
            bluetoothDongle.OnConnectionStateChanged += BluetoothDongle_OnConnectionStateChanged;
            bluetoothDongle.OnRssiChanged += BluetoothDongle_OnRssiChanged;

            started = true;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Only logs. The partial bytes stay buffered, and the next notification keeps appending to
    /// them.
    /// </summary>
    private void RxTimeoutTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        if (rx_buffer_index > 0)
        {
            solrivioLog.WriteLine("Stall detected " + rx_buffer_index);
        }
    }

    /// <summary>
    /// Undoes exactly what Start attached and returns false when not started.
    /// </summary>
    public bool Stop()
    {
        if (started)
        {
            rxTimeoutTimer.Stop();
            rxTimeoutTimer.Elapsed -= RxTimeoutTimer_Elapsed;

            bluetoothDongle.AdvertisementReceivedHandler -= BluetoothDongle_AdvertisementReceivedHandler;
            bluetoothDongle.OnCharacteristicChanged -= BluetoothDongle_OnCharacteristicChanged;
            bluetoothDongle.OnConnectionStateChanged -= BluetoothDongle_OnConnectionStateChanged;
            bluetoothDongle.OnRssiChanged -= BluetoothDongle_OnRssiChanged;

            started = false;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Lists firmware\sft\sft_*.zip relative to the working directory, sorted by name. Any type
    /// other than "SFT" yields null.
    /// </summary>
    private string[] ListFirmwareFiles(string deviceType)
    {
        if (deviceType == "SFT")
        {
            return Directory.GetFiles("firmware\\sft", "sft_*.zip").OrderBy(f => f).ToArray();
        }

        return null;
    }

    /// <summary>
    /// Takes the last name in sort order, so "latest" means alphabetically last; for example, of
    /// sft_1.09.zip and sft_1.10.zip it takes sft_1.10.zip.
    /// </summary>
    private string GetLatestFirmwareFile(string deviceType)
    {
        var files = ListFirmwareFiles(deviceType);
        return files[files.Length - 1];
    }

    /// <summary>
    /// Blocks until one nrfutil run succeeds or the user answers No to the retry prompt. Returns
    /// false for any device type other than "SFT".
    /// </summary>
    private bool UpdateFirmware(string deviceType, string fileName)
    {
        if (deviceType == "SFT")
        {
            var firmwareFile = fileName;
            if (fileName == "latest")
            {
                firmwareFile = GetLatestFirmwareFile(deviceType);
            }

            // "SFT DFU" is passed as the target name, the same name the advertisement filter lets
            // through.
            while (!StartBleDfu("NRF52", firmwareFile, "SFT DFU"))
            {
                if (MessageBox.Show("Device was unable to be updated. Try Again?", "Try again?",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                {
                    return false;
                }
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Stops this object and the dongle, runs the update, then restarts both. It does not
    /// reconnect, and the result message boxes appear only when ResponseReceived has a subscriber.
    /// </summary>
    internal void CompleteDfu(string macAddress, string file)
    {
        Stop();
        bluetoothDongle.Stop();
        var result = UpdateFirmware("SFT", file);
        if (ResponseReceived != null)
        {
            if (result)
            {
                MessageBox.Show("Update completed successfully.\nReconnecting to device",
                    "Update completed successfully", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show("Update failed.", "Update failed", MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);
            }
        }

        bluetoothDongle.Start();
        Start();
    }

    /// <summary>
    /// Only stores the file and asks the device to reboot into update mode. The update itself runs
    /// when the "EVENT:BOOTING INTO DFU" line arrives. A file value of "latest" picks the newest
    /// package.
    /// </summary>
    public void StartDfu(string firmwareFile)
    {
        this.firmwareFile = firmwareFile;
        bluetoothDongle.SendString(deviceMacAddress, "AT+USBUPDATE" + COMMAND_END);
    }

    /// <summary>
    /// Requires the command prefix, then a comma, then at least one character. Example: "s,1234"
    /// against "s" is true, and "st,5" against "s" is false because the second character is not a
    /// comma, so short read commands do not capture longer ones.
    /// </summary>
    private bool CheckReadResponseCommand(string command, string checkCommand)
    {
        if (command.Length > (checkCommand.Length + 1) &&
            string.Compare(command, 0, checkCommand, 0, checkCommand.Length) == 0 &&
            command[checkCommand.Length] == ',')
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Prefix test only, so "ERROR:anything" matches RESPONSE_ERROR and the remainder becomes the
    /// payload.
    /// </summary>
    private bool CheckEventResponseCommand(string command, string checkCommand)
    {
        if (string.Compare(command, 0, checkCommand, 0, checkCommand.Length) == 0)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Handles only frames whose text part is "raw"; any other binary frame is dropped.
    /// </summary>
    private void ProcessBinaryReceivedCommand(string macAddress, string response, byte[] data)
    {
        if (response == COMMAND_READ_RAW)
        {
            ushort[] samples = new ushort[data.Length / 2];

            for (int i = 0; i < data.Length; i += 2)
            {
                // Little-endian pairs: bytes 0x34 then 0x12 give the sample 0x1234.
                ushort sample = (ushort)((data[i + 1] << 8) | data[i]);
                samples[i / 2] = sample;
            }

            RawSampleDataReceived?.Invoke(samples);
        }
    }

    /// <summary>
    /// Emits the selected values in the order kgf, g-force, peak width, with units "kgf", "g-force"
    /// and "ms". Each call builds a new array, so the display and record subscribers get separate
    /// arrays.
    /// </summary>
    private Measurement[] GenerateMeasurement(SftMeasurement measurement)
    {
        List<Measurement> measurements = new List<Measurement>();
        if (Util.IsBitSet(measurementMask, (int)MeasurementType.kgf))
        {
            measurements.Add(new Measurement(measurement.Kgf, "kgf"));
        }

        if (Util.IsBitSet(measurementMask, (int)MeasurementType.gForce))
        {
            measurements.Add(new Measurement(measurement.GForce, "g-force"));
        }

        if (Util.IsBitSet(measurementMask, (int)MeasurementType.peakWidth))
        {
            measurements.Add(new Measurement(measurement.PeakWidth, "ms"));
        }


        return measurements.ToArray();
    }

    /// <summary>
    /// Tries the prefixes in sequence and normally returns at the first match. A line that matches
    /// nothing is only logged.
    /// </summary>
    private void ProcessReceivedCommand(string response)
    {
        // Password and licence key replies are logged as "<redacted>" instead of their content.
        solrivioLog.WriteLine("Received: " + (CheckEventResponseCommand(response, RESPONSE_PASSWORD) ||
            CheckReadResponseCommand(response, COMMAND_READ_LICENCE_KEY) ? "<redacted>" : response));
        if (CheckReadResponseCommand(response, COMMAND_READ_DEVICE_NAME))
        {
            if (ResponseReceived != null)
            {
                // Substring skips the command and its comma; "dn,Unit" yields "Unit".
                string name = response.Substring(COMMAND_READ_DEVICE_NAME.Length + 1);
                ResponseReceived.Invoke(Response.DeviceName, new string[] { name });
            }

            return;
        }

        if (CheckReadResponseCommand(response, COMMAND_READ_SERIAL_NUMBER))
        {
            if (ResponseReceived != null)
            {
                string serialNumber = response.Substring(COMMAND_READ_SERIAL_NUMBER.Length + 1);
                ResponseReceived.Invoke(Response.SerialNumber, new string[] { serialNumber });
                // The serial number is stored and saved only when a ResponseReceived subscriber
                // exists.
                sftSettings.PreviousDeviceSerialNumber = serialNumber;
                sftSettings.Save();
            }

            return;
        }

        if (CheckReadResponseCommand(response, COMMAND_READ_VERSION))
        {
            if (ResponseReceived != null)
            {
                var version = response.Substring(COMMAND_READ_VERSION.Length + 1);
                ResponseReceived.Invoke(Response.Version, new string[] { version });
                // firmwareVersion is likewise updated only when someone listens to
                // ResponseReceived.
                firmwareVersion = version;
            }

            return;
        }

        if (CheckReadResponseCommand(response, COMMAND_READ_BATTERY_PERCENTAGE))
        {
            if (ResponseReceived != null)
            {
                string data = response.Substring(COMMAND_READ_BATTERY_PERCENTAGE.Length + 1);
                // Splits on '|' and drops empty fields; "b,x||y" yields {"x","y"}.
                ResponseReceived.Invoke(Response.BatteryPercentage,
                    data.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries));
            }

            return;
        }

        if (CheckReadResponseCommand(response, COMMAND_READ_CALIBRATION_DATE))
        {
            if (ResponseReceived != null)
            {
                string calibrationDate = response.Substring(COMMAND_READ_CALIBRATION_DATE.Length + 1);
                ResponseReceived.Invoke(Response.CalibrationDate, new string[] { calibrationDate });
            }

            return;
        }

        if (CheckReadResponseCommand(response, COMMAND_READ_CHECK_DATE))
        {
            if (ResponseReceived != null)
            {
                string checkDate = response.Substring(COMMAND_READ_CHECK_DATE.Length + 1);
                ResponseReceived.Invoke(Response.CheckDate, new string[] { checkDate });
            }

            return;
        }

        if (CheckReadResponseCommand(response, COMMAND_READ_CLEAN_DATE))
        {
            if (ResponseReceived != null)
            {
                string cleanDate = response.Substring(COMMAND_READ_CLEAN_DATE.Length + 1);
                ResponseReceived.Invoke(Response.CleanDate, new string[] { cleanDate });
            }

            return;
        }

        if (CheckReadResponseCommand(response, COMMAND_READ_STATS))
        {
            if (ResponseReceived != null)
            {
                string stats = response.Substring(COMMAND_READ_STATS.Length + 1);
                ResponseReceived.Invoke(Response.Stats,
                    stats.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries));
            }

            return;
        }

        // A text "raw," reply is reported as LastReading. When its value is exactly "NA", raw
        // sample listeners also get an empty array, so they can tell that no binary data will
        // follow.
        if (CheckReadResponseCommand(response, COMMAND_READ_RAW))
        {
            string sample = response.Substring(COMMAND_READ_RAW.Length + 1);
            if (ResponseReceived != null)
            {
                ResponseReceived.Invoke(Response.LastReading, new string[] { sample });
            }

            if ((RawSampleDataReceived != null) && (sample == "NA"))
            {
                RawSampleDataReceived.Invoke([]);
            }

            return;
        }

        if (CheckReadResponseCommand(response, COMMAND_READ_MINIMUM_GFORCE))
        {
            if (ResponseReceived != null)
            {
                string minimumGForce = response.Substring(COMMAND_READ_MINIMUM_GFORCE.Length + 1);
                ResponseReceived.Invoke(Response.MinimumGForce, new string[] { minimumGForce });
            }

            return;
        }

        if (CheckReadResponseCommand(response, COMMAND_READ_MAXIMUM_GFORCE))
        {
            if (ResponseReceived != null)
            {
                string maximumGForce = response.Substring(COMMAND_READ_MAXIMUM_GFORCE.Length + 1);
                ResponseReceived.Invoke(Response.MaximumGForce, new string[] { maximumGForce });
            }

            return;
        }

        if (CheckReadResponseCommand(response, COMMAND_READ_MINIMUM_PEAK_WIDTH))
        {
            if (ResponseReceived != null)
            {
                string minimumPeakWidth = response.Substring(COMMAND_READ_MINIMUM_PEAK_WIDTH.Length + 1);
                ResponseReceived.Invoke(Response.MinimumPeakWidth, new string[] { minimumPeakWidth });
            }

            return;
        }

        if (CheckReadResponseCommand(response, COMMAND_READ_MAXIMUM_PEAK_WIDTH))
        {
            if (ResponseReceived != null)
            {
                string maximumPeakWidth = response.Substring(COMMAND_READ_MAXIMUM_PEAK_WIDTH.Length + 1);
                ResponseReceived.Invoke(Response.MaximumPeakWidth, new string[] { maximumPeakWidth });
            }

            return;
        }

        // The "gos," reply is reported as AdcReading.
        if (CheckReadResponseCommand(response, COMMAND_ADC_READING))
        {
            if (ResponseReceived != null)
            {
                string adcReading = response.Substring(COMMAND_ADC_READING.Length + 1);
                ResponseReceived.Invoke(Response.AdcReading, new string[] { adcReading });
            }

            return;
        }

        // Calibration point replies are split into '|' fields like the battery reply.
        if (CheckReadResponseCommand(response, COMMAND_READ_CALIBRATION_POINT_ONE))
        {
            if (ResponseReceived != null)
            {
                string calibrationPointOne = response.Substring(COMMAND_READ_CALIBRATION_POINT_ONE.Length + 1);
                ResponseReceived.Invoke(Response.CalibrationPointOne,
                    calibrationPointOne.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries));
            }
        }

        if (CheckReadResponseCommand(response, COMMAND_READ_CALIBRATION_POINT_TWO))
        {
            if (ResponseReceived != null)
            {
                string calibrationPointTwo = response.Substring(COMMAND_READ_CALIBRATION_POINT_TWO.Length + 1);
                ResponseReceived.Invoke(Response.CalibrationPointTwo,
                    calibrationPointTwo.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries));
            }
        }

        if (CheckReadResponseCommand(response, COMMAND_READ_CALIBRATION_POINT_THREE))
        {
            if (ResponseReceived != null)
            {
                string calibrationPointThree = response.Substring(COMMAND_READ_CALIBRATION_POINT_THREE.Length + 1);
                ResponseReceived.Invoke(Response.CalibrationPointThree,
                    calibrationPointThree.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries));
            }
        }

        if (CheckReadResponseCommand(response, COMMAND_READ_LICENCE_KEY))
        {
            if (ResponseReceived != null)
            {
                string licenceKey = response.Substring(COMMAND_READ_LICENCE_KEY.Length + 1);
                ResponseReceived.Invoke(Response.LicenseKey, new string[] { licenceKey });
            }
        }

        if (CheckReadResponseCommand(response, COMMAND_READ_MCU_TEMPERATURE))
        {
            string mcuTemperature = response.Substring(COMMAND_READ_MCU_TEMPERATURE.Length + 1);
            ResponseReceived?.Invoke(Response.McuTemperature, new string[] { mcuTemperature });
        }

        // Stores the text after "PASS," and signals with null arguments; listeners read the value
        // through GetPasswordResult.
        if (CheckEventResponseCommand(response, RESPONSE_PASSWORD))
        {
            password = response.Substring(RESPONSE_PASSWORD.Length);
            ResponseReceived?.Invoke(Response.Password, null);
            return;
        }

        if (CheckEventResponseCommand(response, RESPONSE_ERROR))
        {
            if (ResponseReceived != null)
            {
                string error = response.Substring(RESPONSE_ERROR.Length);
                ResponseReceived.Invoke(Response.ErrorMessage, new string[] { error });
            }

            return;
        }

        if (CheckEventResponseCommand(response, RESPONSE_WARNING))
        {
            string warning = response.Substring(RESPONSE_WARNING.Length);

            if (ResponseReceived != null)
            {
                ResponseReceived.Invoke(Response.WarningMessage, new string[] { warning });
            }

            return;
        }

        if (CheckEventResponseCommand(response, RESPONSE_INFO))
        {
            string info = response.Substring(RESPONSE_INFO.Length);
            if (ResponseReceived != null)
            {
                ResponseReceived.Invoke(Response.InfoMessage, new string[] { info });
            }

            return;
        }

        if (CheckEventResponseCommand(response, RESPONSE_EVENT_BOOTING_INTO_DFU))
        {
            // The thread only posts to the WPF dispatcher, so the blocking update and its message
            // boxes run on the UI thread while the receive handler returns at once.
            Thread dfuThread = new(() =>
            {
                // The address is copied first because Disconnect clears deviceMacAddress, and the
                // copy is needed to reconnect after the update.
                var deviceMac = deviceMacAddress;
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Without a pending StartDfu, firmwareFile is null and the boot event is
                    // ignored.
                    if (firmwareFile != null)
                    {
                        Disconnect();
                        Stop();
                        bluetoothDongle.Stop();
                        if (UpdateFirmware("SFT", this.firmwareFile))
                        {
                            if (ResponseReceived != null)
                            {
                                ResponseReceived.Invoke(Response.EventFirmwareUpdateComplete, null);
                            }
                        }
                        else
                        {
                            if (ResponseReceived != null)
                            {
                                ResponseReceived.Invoke(Response.EventFirmwareUpdateFailed, null);
                            }
                        }

                        // Clearing firmwareFile before restarting means a later boot event
                        // triggers nothing unless StartDfu is called again.
                        this.firmwareFile = null;
                        bluetoothDongle.Start();
                        Start();
                        Connect(deviceMac);
                    }
                }));
            });
            dfuThread.Start();
            return;
        }

        // A battery event only triggers a fresh battery read; the "b," reply then raises
        // BatteryPercentage.
        if (CheckEventResponseCommand(response, RESPONSE_EVENT_BATTERY))
        {
            this.ReadBatteryPercentage();
            return;
        }

        // Disconnect runs first, so ConnectionStateChanged reports Disconnected before this event.
        // The payload is the text after "EVENT:", that is "DEVICE REMOTELY DISCONNECTED".
        if (CheckEventResponseCommand(response, RESPONSE_EVENT_MANUAL_SHUTDOWN))
        {
            Disconnect();

            if (ResponseReceived != null)
            {
                string error = response.Substring(RESPONSE_EVENT.Length);
                ResponseReceived.Invoke(Response.EventDeviceRemotelyDisconnected, new string[] { error });
            }

            return;
        }

        // Accepts both the unsolicited "MEASUREMENT:" line and the "lm," reply to
        // ReadLastMeasurement. The whole parse runs only when ResponseReceived has a subscriber.
        if (CheckEventResponseCommand(response, RESPONSE_MEASUREMENT) ||
            CheckReadResponseCommand(response, COMMAND_READ_LAST_MEASUREMENT))
        {
            if (ResponseReceived != null)
            {
                string measurements = "";

                if (CheckEventResponseCommand(response, RESPONSE_MEASUREMENT))
                {
                    measurements = response.Substring(RESPONSE_MEASUREMENT.Length);
                }
                else
                {
                    measurements = response.Substring(COMMAND_READ_LAST_MEASUREMENT.Length + 1);
                }

                // Example: "MEASUREMENT:50.0|0.80|123|456" gives gForce 50, peakWidth 0.8, floor
                // "123" and raw "456". The numbers are parsed with the invariant culture, so the
                // device must send '.' decimals.
                string[] measurement = measurements.Split(new string[] { "|" },
                    StringSplitOptions.RemoveEmptyEntries);
                float gForce = float.Parse(measurement[0], CultureInfo.InvariantCulture);
                float peakWidth = float.Parse(measurement[1], CultureInfo.InvariantCulture);

                string floor = measurement[2];
                string raw = measurement[3];

                lastMeasurement = new SftMeasurement(gForce, peakWidth, floor, raw);

                RawMeasurementReceived?.Invoke(lastMeasurement);

                // A fifth field starting with "WARNING" still updates the display, then goes to
                // ErrorOccured. Any other fifth field, such as "ERROR:...", only raises
                // ErrorOccured. Nothing is recorded in either case.
                if (measurement.Length >= 5)
                {
                    if (measurement[4].Split(':')[0] == "WARNING")
                    {
                        DisplayMeasurementReceived?.Invoke(GenerateMeasurement(lastMeasurement));
                    }

                    lastError = measurement[4];
                    ErrorOccured?.Invoke(lastError);
                }
                else
                {
                    lastError = null;
                    DisplayMeasurementReceived?.Invoke(GenerateMeasurement(lastMeasurement));
                    RecordMeasurementReceived?.Invoke(GenerateMeasurement(lastMeasurement));
                }
            }

            return;
        }
    }

    /// <summary>
    /// The read methods are fire-and-forget: the SendString result is only logged, and the answer
    /// arrives later through ProcessReceivedCommand.
    /// </summary>
    public void ReadDeviceName()
    {
        bool result = bluetoothDongle.SendString(deviceMacAddress, COMMAND_READ_DEVICE_NAME + COMMAND_END);
        solrivioLog.WriteLine("Read Device Name: " + result);
    }

    /// <summary>
    /// No read-back follows, so listeners learn of the new name only through a separate
    /// ReadDeviceName.
    /// </summary>
    public void WriteDeviceName(string value)
    {
        bool result = bluetoothDongle.SendString(deviceMacAddress,
            COMMAND_WRITE_DEVICE_NAME + value + COMMAND_END);
        solrivioLog.WriteLine("Write Device Name: " + result);
    }

    public void ReadSerialNumber()
    {
        bool result = bluetoothDongle.SendString(deviceMacAddress, COMMAND_READ_SERIAL_NUMBER + COMMAND_END);
        solrivioLog.WriteLine("Read Serial Number: " + result);
    }

    public void ReadFirmwareVersion()
    {
        bool result = bluetoothDongle.SendString(deviceMacAddress, COMMAND_READ_VERSION + COMMAND_END);
        solrivioLog.WriteLine("Read Version: " + result);
    }

    public string GetFirmwareVersion()
    {
        return firmwareVersion;
    }

    public void ReadBatteryPercentage()
    {
        bool result = bluetoothDongle.SendString(deviceMacAddress,
            COMMAND_READ_BATTERY_PERCENTAGE + COMMAND_END);
        solrivioLog.WriteLine("Read Battery Percentage: " + result);
    }

    public void ReadStats()
    {
        bool result = bluetoothDongle.SendString(deviceMacAddress, COMMAND_READ_STATS + COMMAND_END);
        solrivioLog.WriteLine("Read Stats: " + result);
    }

    public void ReadLastMeasurement()
    {
        bool result = bluetoothDongle.SendString(deviceMacAddress,
            COMMAND_READ_LAST_MEASUREMENT + COMMAND_END);
        solrivioLog.WriteLine("Read Last Measurement: " + result);
    }

    public void ReadCalibrationDate()
    {
        bool result = bluetoothDongle.SendString(deviceMacAddress,
            COMMAND_READ_CALIBRATION_DATE + COMMAND_END);
        solrivioLog.WriteLine("Read Calibration Date: " + result);
    }

    public void ReadCheckDate()
    {
        bool result = bluetoothDongle.SendString(deviceMacAddress,
            COMMAND_READ_CHECK_DATE + COMMAND_END);
        solrivioLog.WriteLine("Read Check Date: " + result);
    }

    /// <summary>
    /// Each write is followed by the matching read, so the device's reply raises ResponseReceived
    /// with the stored value.
    /// </summary>
    public void WriteCheckDate(string value)
    {
        bool result = bluetoothDongle.SendString(deviceMacAddress,
            COMMAND_WRITE_CHECK_DATE + value + COMMAND_END);
        solrivioLog.WriteLine("Read Check Date: " + result);
        ReadCheckDate();
    }

    public void ReadCleanDate()
    {
        bool result = bluetoothDongle.SendString(deviceMacAddress,
            COMMAND_READ_CLEAN_DATE + COMMAND_END);
        solrivioLog.WriteLine("Read Clean Date: " + result);
    }

    public void WriteCleanDate(string value)
    {
        bool result = bluetoothDongle.SendString(deviceMacAddress,
            COMMAND_WRITE_CLEAN_DATE + value + COMMAND_END);
        solrivioLog.WriteLine("Read Clean Date: " + result);
        ReadCleanDate();
    }

    public void ReadRawSampleData()
    {
        bool result = bluetoothDongle.SendString(deviceMacAddress,
            COMMAND_READ_RAW + COMMAND_END);
        solrivioLog.WriteLine("Read Last Reading: " + result);
    }

    public void ReadMinimumGForce()
    {
        bool result = bluetoothDongle.SendString(deviceMacAddress,
            COMMAND_READ_MINIMUM_GFORCE + COMMAND_END);
        solrivioLog.WriteLine("Reading Minimum g-force: " + result);
    }

    public void WriteMinimumGForce(string value)
    {
        bool result = bluetoothDongle.SendString(deviceMacAddress,
            COMMAND_WRITE_MINIMUM_GFORCE + value + COMMAND_END);
        solrivioLog.WriteLine("Write Minimum g-force: " + result);
        ReadMinimumGForce();
    }

    public void ReadMaximumGForce()
    {
        bool result = bluetoothDongle.SendString(deviceMacAddress,
            COMMAND_READ_MAXIMUM_GFORCE + COMMAND_END);
        solrivioLog.WriteLine("Reading Maximum g-force: " + result);
    }

    public void WriteMaximumGForce(string value)
    {
        bool result = bluetoothDongle.SendString(deviceMacAddress,
            COMMAND_WRITE_MAXIMUM_GFORCE + value + COMMAND_END);
        solrivioLog.WriteLine("Write Maximum g-force: " + result);
        ReadMaximumGForce();
    }

    public void ReadMinimumPeakWidth()
    {
        bool result = bluetoothDongle.SendString(deviceMacAddress,
            COMMAND_READ_MINIMUM_PEAK_WIDTH + COMMAND_END);
        solrivioLog.WriteLine("Reading Minimum Peak Width: " + result);
    }

    public void WriteMinimumPeakWidth(string value)
    {
        bool result = bluetoothDongle.SendString(deviceMacAddress,
            COMMAND_WRITE_MINIMUM_PEAK_WIDTH + value + COMMAND_END);
        solrivioLog.WriteLine("Write Minimum Peak Width: " + result);
        ReadMinimumPeakWidth();
    }

    public void ReadMaximumPeakWidth()
    {
        bool result = bluetoothDongle.SendString(deviceMacAddress,
            COMMAND_READ_MAXIMUM_PEAK_WIDTH + COMMAND_END);
        solrivioLog.WriteLine("Reading Maximum Peak Width: " + result);
    }

    public void WriteMaximumPeakWidth(string value)
    {
        bool result = bluetoothDongle.SendString(deviceMacAddress,
            COMMAND_WRITE_MAXIMUM_PEAK_WIDTH + value + COMMAND_END);
        solrivioLog.WriteLine("Write Maximum Peak Width: " + result);
        ReadMaximumPeakWidth();
    }

    public void ReadCalibrationPointOne()
    {
        bool result = bluetoothDongle.SendString(deviceMacAddress,
            COMMAND_READ_CALIBRATION_POINT_ONE + COMMAND_END);
        solrivioLog.WriteLine("Reading Calibration Point 1: " + result);
    }

    public void ReadCalibrationPointTwo()
    {
        bool result = bluetoothDongle.SendString(deviceMacAddress,
            COMMAND_READ_CALIBRATION_POINT_TWO + COMMAND_END);
        solrivioLog.WriteLine("Reading Calibration Point 2: " + result);
    }

    public void ReadCalibrationPointThree()
    {
        bool result = bluetoothDongle.SendString(deviceMacAddress,
            COMMAND_READ_CALIBRATION_POINT_THREE + COMMAND_END);
        solrivioLog.WriteLine("Reading Calibration Point 3: " + result);
    }

    public void ReadLicenseKey()
    {
        bool result = bluetoothDongle.SendString(deviceMacAddress, COMMAND_READ_LICENCE_KEY + COMMAND_END);
        solrivioLog.WriteLine("Reading License Key: " + result);
    }

    /// <summary>
    /// Unlike the other writes, no read-back follows, and the key itself is not logged.
    /// </summary>
    public void WriteLicenseKey(string value)
    {
        bool result = bluetoothDongle.SendString(deviceMacAddress,
            COMMAND_WRITE_LICENCE_KEY + value + COMMAND_END);
        solrivioLog.WriteLine("Writing License Key: " + result);
    }

    public void ReadMcuTemperature()
    {
        bool result = bluetoothDongle.SendString(deviceMacAddress,
            COMMAND_READ_MCU_TEMPERATURE + COMMAND_END);
        solrivioLog.WriteLine("Reading MCU Temperature: " + result);
    }

    /// <summary>
    /// The result comes back later as a "MEASUREMENT:" line, which feeds the measurement events.
    /// </summary>
    public void StartTest()
    {
        bool result = bluetoothDongle.SendString(deviceMacAddress, COMMAND_START_TEST + COMMAND_END);
        solrivioLog.WriteLine("Start Measurement: " + result);
    }

    /// <summary>
    /// Appends COMMAND_END; any reply goes through the same prefix parser as the named commands.
    /// </summary>
    public void SendGenericCommand(string command)
    {
        bool result = bluetoothDongle.SendString(deviceMacAddress, command + COMMAND_END);
        solrivioLog.WriteLine("Sending Generic Command: " + result);
    }

    /// <summary>
    /// Reassembles frames byte by byte, since one notification can hold part of a frame, a whole
    /// frame, or the end of one frame and the start of the next.
    /// </summary>
    private void BluetoothDongle_OnCharacteristicChanged(string macAddress, UInt16 characteristicID,
        byte[] data)
    {
        // Notifications from any other address are ignored.
        if (deviceMacAddress == macAddress)
        {
            totalReceivedBytes = data.Length;
            solrivioLog.WriteLine("Received: " + totalReceivedBytes);

            for (int i = 0; i < data.Length; i++)
            {
                // Overflow wraps the index to 0 and discards the buffered bytes before storing the
                // new byte.
                if (rx_buffer_index >= rx_buffer.Length)
                {
                    solrivioLog.WriteLine("Receive buffer full, discarding " + rx_buffer_index + " bytes");
                    rx_buffer_index = 0;
                }

                rx_buffer[rx_buffer_index++] = data[i];
                // Stop followed by Start restarts the one-second stall interval from this byte.
                rxTimeoutTimer.Stop();
                rxTimeoutTimer.Start();

                if (rx_buffer_index >= 2)
                {
                    // A buffer beginning with "1," is a binary frame and is never checked for
                    // CRLF. Layout: '1', ',', text length byte, text, 16-bit little-endian binary
                    // length, binary payload.
                    if (rx_buffer[0] == (byte)'1' && rx_buffer[1] == (byte)',')
                    {
                        if (rx_buffer_index >= 3)
                        {
                            byte text_length = rx_buffer[2];
                            // At least 5 + text_length bytes are needed before the two length
                            // bytes that follow the text can be read.
                            if (rx_buffer_index >= 5 + text_length)
                            {
                                UInt16 binary_length =
                                    (ushort)((rx_buffer[3 + text_length + 1] << 8) |
                                             rx_buffer[3 + text_length]);

                                // Dispatches exactly when the last payload byte arrives. Example:
                                // text "raw" (3) with a 4-byte payload completes at 5 + 3 + 4 = 12
                                // bytes, with the length stored at indices 6 and 7.
                                if (rx_buffer_index == 5 + text_length + binary_length)
                                {
                                    string text = System.Text.Encoding.UTF8.GetString(rx_buffer, 3,
                                        text_length);
                                    byte[] binary = new byte[binary_length];

                                    Array.Copy(rx_buffer, 5 + text_length, binary, 0, binary.Length);

                                    ProcessBinaryReceivedCommand(macAddress, text, binary);

                                    rx_buffer_index = 0;
                                }
                            }
                        }
                    }
                    else if (rx_buffer[rx_buffer_index - 1] == '\n' && rx_buffer[rx_buffer_index - 2] == '\r')
                    {
                        // The decoded response excludes the CRLF.
                        string response = System.Text.Encoding.UTF8.GetString(rx_buffer, 0,
                            rx_buffer_index - 2);
                        ProcessReceivedCommand(response);

                        rx_buffer_index = 0;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reports from other addresses are ignored. Connect sets deviceMacAddress before the dongle
    /// reports, so reports for that attempt pass the filter.
    /// </summary>
    private void BluetoothDongle_OnConnectionStateChanged(string macAddress, string deviceName,
        BluetoothDongle.ConnectionState connectionState)
    {
        if (deviceMacAddress == macAddress)
        {
            this.connectionState = connectionState;

            // Disconnected clears the address, name, version and partial receive buffer, so the
            // next Connect starts clean.
            if (connectionState == BluetoothDongle.ConnectionState.Disconnected)
            {
                deviceMacAddress = null;
                this.deviceName = null;
                this.firmwareVersion = null;
                rx_buffer_index = 0;
            }
            else if (connectionState == BluetoothDongle.ConnectionState.Connecting)
            {
                this.deviceName = deviceName;
                rx_buffer_index = 0;
            }
            else if (connectionState == BluetoothDongle.ConnectionState.Connected)
            {
                // Connected cancels the timeout and immediately requests the firmware version,
                // which fills firmwareVersion once the reply arrives.
                connectTimeoutTimer.Stop();
                this.ReadFirmwareVersion();
            }

            if (ConnectionStateChanged != null)
            {
                ConnectionStateChanged.Invoke(connectionState);
            }
        }
    }

    /// <summary>
    /// Forwards RSSI for every address, not just the connected one.
    /// </summary>
    private void BluetoothDongle_OnRssiChanged(string macAddress, sbyte rssi)
    {
        if (RssiChanged != null)
        {
            RssiChanged.Invoke(macAddress, rssi);
        }
    }

    private void BluetoothDongle_AdvertisementReceivedHandler(DradaZaLib.BluetoothDongle.SolrivioBleAdvReport
        report)
    {
        // Passes on reports with the given manufacturer id, or with the name "SFT DFU" that
        // StartBleDfu targets; everything else is dropped.
        if (report.manufacturerId == 0x1419 || report.deviceName == "SFT DFU")
        {
            Console.WriteLine("Advertisement: " + report.deviceName);
            if (AdvertisementReceivedHandler != null)
            {
                AdvertisementReceivedHandler.Invoke(report);
            }
        }
    }

    /// <summary>
    /// Ignored while an address is set, so a second Connect needs a Disconnect or a Disconnected
    /// report first.
    /// </summary>
    public void Connect(string macAddress)
    {
        if (deviceMacAddress == null)
        {
            this.deviceMacAddress = macAddress;
            bluetoothDongle.Connect(macAddress);
            // Arms the 10 s one-shot timeout, which is stopped by Connected or runs Disconnect.
            connectTimeoutTimer.Interval = 10000;
            connectTimeoutTimer.Start();
        }
    }

    /// <summary>
    /// Calls the state handler directly, so listeners see Disconnected even if the dongle sends no
    /// report of its own.
    /// </summary>
    public void Disconnect()
    {
        if (deviceMacAddress != null)
        {
            bluetoothDongle.Disconnect(deviceMacAddress);
            BluetoothDongle_OnConnectionStateChanged(deviceMacAddress, deviceName, BluetoothDongle.ConnectionState.Disconnected);
            // The handler call above has already cleared these fields; they are set to null again
            // here.
            deviceMacAddress = null;
            this.deviceName = null;
        }
    }

    internal string GetPasswordResult()
    {
        return password;
    }

    public BluetoothDongle.ConnectionState GetConnectionState()
    {
        return connectionState;
    }

    public SftMeasurement GetMeasurement()
    {
        return lastMeasurement;
    }

    public string GetError()
    {
        return lastError;
    }

    /// <summary>
    /// Quotes the value: ("-p", "COM5") gives ` -p "COM5"`.
    /// </summary>
    private string AppendArgument(string argument, string value)
    {
        return " " + argument + " \"" + value + "\"";
    }

    /// <summary>
    /// Runs nrfutil against the first USB serial port found with the given IDs and blocks until it
    /// exits. If no such port exists, it asks for the dongle and returns false.
    /// </summary>
    private bool StartBleDfu(string ic, string pkg, string dfuName)
    {
        string[] ports = Usb.FindUsbSerialPorts("1915", "C00A");
        if (ports.Length > 0)
        {
            using (Process process = new Process())
            {
                process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                process.StartInfo.UseShellExecute = true;
                process.StartInfo.FileName = "nordic\\nrfutil.exe";

                string arguments = "";

                arguments += AppendArgument("dfu", "ble");
                arguments += AppendArgument("-ic", ic);
                arguments += AppendArgument("-pkg", pkg);
                arguments += AppendArgument("-p", ports[0]);
                arguments += AppendArgument("-n", dfuName);

                process.StartInfo.Arguments = arguments;

                process.Start();
                // WaitForExit blocks the caller; in the DFU path this is the UI thread.
                process.WaitForExit();
                var code = process.ExitCode;

                // Exit code 0 is success. Code -1 shows a message first; any other code returns
                // false silently, and UpdateFirmware then offers a retry.
                if (code == 0)
                {
                    return true;
                }
                else if (code == -1)
                {
                    MessageBox.Show("Unable to update device.");
                }
            }
        }
        else
        {
            MessageBox.Show("Insert SFT Dongle");
        }

        return false;
    }
}
