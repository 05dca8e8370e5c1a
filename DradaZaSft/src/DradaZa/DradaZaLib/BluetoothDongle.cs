/*
 * Wraps a native Bluetooth LE adapter library that drives a USB serial dongle. It registers
 * managed callbacks with the library, watches Windows device-change and power events to start or
 * stop the adapter as the dongle comes and goes, and turns native reports into managed events. The
 * constructor registers the callbacks and builds the WMI watchers, Start begins watching and runs
 * a first port check, and Stop undoes both. CheckPort is the only place the adapter is started;
 * Close releases the dongle by clearing currentDonglePort, so the next check searches for it
 * again.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Management;
using System.Net.NetworkInformation;

using Microsoft.Win32;


namespace DradaZa.DradaZaLib
{
    [SupportedOSPlatform("windows")]
    public class BluetoothDongle
    {
        /// <summary>
        /// Native address layout: one id/type byte followed by a 6-byte address held inline, not as
        /// a pointer, so field order and the fixed size must match the library.
        /// </summary>
        private struct ble_gap_addr_t 
        {
            public Byte addr_id_and_type;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        
            public Byte[] addr;
        }

        /// <summary>
        /// Advertisement report as the library passes it to the callback; manufacturer_data points
        /// into native memory and is valid for manufacturer_data_length bytes.
        /// </summary>
        private struct ble_adv_report_t
        {
            public ble_gap_addr_t peer_addr;
            public string device_name;
            public SByte rssi;
            public UInt16 manufacturer_id;
            public IntPtr manufacturer_data;
            public Byte manufacturer_data_length;
        }

        /// <summary>
        /// Mirrors one native connection slot, read by pointer offset in getConnections, so its
        /// field order and the 6- and 31-byte inline arrays fix Marshal.SizeOf and must match the
        /// library's layout.
        /// </summary>
        internal struct connection_t
        {
            public Byte allocated;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public Byte[] addr;
            public UInt16 handle;
            public Byte state;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 31)]
            public Byte[] device_name;
        }
        internal enum StartResult 
        {
            Success,
            UsbDongleNotFound,
            UnableToConnectToUsbDongle,
            DllError,
            Unknown
        }
        /// <summary>
        /// Describes the dongle as a whole, unlike ConnectionState, which describes one peer.
        /// </summary>
        public enum State 
        {
            Disconnect,
            Connected
        }

        /// <summary>
        /// on_connection_state_changed casts the native state byte straight to this enum, so 0, 1
        /// and 2 must keep their order; any other byte becomes an unnamed enum value.
        /// </summary>
        public enum ConnectionState {
            Disconnected,
            Connecting,
            Connected
        }

        /// <summary>
        /// Managed copy of an advertisement handed to subscribers: the address is already text and
        /// the manufacturer data is a managed array.
        /// </summary>
        internal struct SolrivioBleAdvReport 
        {
            public string macAddress;
            public string deviceName;
            public SByte rssi;
            public UInt16 manufacturerId;
            public Byte[] manufacturerData;
        }

        // Callbacks

        private NordicOnCharacteristicReadCallbackDelegate onCharacteristicReadCallbackDelegate;
        private NordicOnCharacteristicChangedCallbackDelegate onCharacteristicChangedCallbackDelegate;
        private NordicOnRssiChangedCallbackDelegate onRssiChangedCallbackDelegate;
        private BLEAdvReportCallbackDelegate bleAdvReportCallback;
        private NordicOnConnectionStateChangedDelegate nordicOnConnectionStateChangedDelegate;

        private ushort softDeviceVersion;
        SolrivioLog solrivioLog;

        // State

        string? currentDonglePort;
        /// <summary>
        /// Both watchers only trigger CheckPort, which compares the current port list itself, so it
        /// does not matter which event fired.
        /// </summary>
        ManagementEventWatcher arrival, removal;
        /// <summary>
        /// Changed only by CheckPort, a suspend and Stop, and read through GetState.
        /// </summary>
        State state = State.Disconnect;
        bool started = false;

        /// <summary>
        /// Number of consecutive connection_t entries getConnections reads from the library's
        /// pointer.
        /// </summary>
        private const int MaxConnection = 8;

        // Delegates

        private delegate void BLEAdvReportCallbackDelegate(ble_adv_report_t report);
        internal delegate void SOLRIVIOBleAdvReportDelegate(SolrivioBleAdvReport report);
        internal delegate void OnConnectionStateChangedDelegate(string macAddress, string deviceName, ConnectionState connectionState);
        private delegate void NordicOnConnectionStateChangedDelegate(connection_t connection);
        internal delegate void OnCharacteristicReadDelegate(UInt16 characteristicID, byte[] data);
        private delegate void NordicOnCharacteristicReadCallbackDelegate(UInt16 characteristicID, IntPtr data, Int32 size);
        internal delegate void OnCharacteristicChangedDelegate(string macAddress, UInt16 characteristicID, byte[] data);
        /// <summary>
        /// SizeConst = 6 makes the marshaller build a 6-byte managed array from the native address
        /// pointer before the handler runs.
        /// </summary>
        internal delegate void NordicOnCharacteristicChangedCallbackDelegate([MarshalAs(UnmanagedType.LPArray, SizeConst = 6)] Byte[] mac_address, UInt16 characteristicID, IntPtr data, Int32 size);
        internal delegate void OnRssiChangedDelegate(string macAddress, SByte rssi);
        internal delegate void NordicOnRssiChangedCallbackDelegate([MarshalAs(UnmanagedType.LPArray, SizeConst = 6)] Byte[] mac_address, SByte rssi);
        public delegate void StateChangedDelegate(State state);

        // Events
        internal event SOLRIVIOBleAdvReportDelegate AdvertisementReceivedHandler;
        internal event OnConnectionStateChangedDelegate OnConnectionStateChanged;
        internal event OnCharacteristicReadDelegate OnCharacteristicRead;
        internal event OnCharacteristicChangedDelegate OnCharacteristicChanged;
        internal event OnRssiChangedDelegate OnRssiChanged;
        public event StateChangedDelegate StateChanged;

        // Imports

        const string NordicDll = "NordicBluetoothAdapter.dll";
        /// <summary>
        /// DllImport loads the library on first call, and the constructor makes the first calls, so
        /// a missing library surfaces as an exception there.
        /// </summary>
        [DllImport(NordicDll, EntryPoint = "StartAdapter", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern int StartAdapter(string com_port);

        [DllImport(NordicDll, EntryPoint = "show_console", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern void show_console();

        [DllImport(NordicDll, EntryPoint = "StopAdapter", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern int StopAdapter();

        [DllImport(NordicDll, EntryPoint = "set_target_mac_address", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern int set_target_mac_address([MarshalAs(UnmanagedType.LPArray, SizeConst = 6)] Byte[] mac_address);

        [DllImport(NordicDll, EntryPoint = "remove_target_mac_address", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern int remove_target_mac_address([MarshalAs(UnmanagedType.LPArray, SizeConst = 6)] Byte[] mac_address);
        
        [DllImport(NordicDll, EntryPoint = "get_connections", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr get_connections();

        [DllImport(NordicDll, EntryPoint = "get_connections_2", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern void get_connections_2(ref connection_t[] connections);
        
        [DllImport(NordicDll, EntryPoint = "send_string", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern UInt32 send_string([MarshalAs(UnmanagedType.LPArray, SizeConst = 6)] Byte[] mac_address, string message);

        [DllImport(NordicDll, EntryPoint = "set_on_characteristic_read_callback", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern void set_on_characteristic_read_callback(NordicOnCharacteristicReadCallbackDelegate callback);

        [DllImport(NordicDll, EntryPoint = "set_on_characteristic_changed_callback", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern void set_on_characteristic_changed_callback(NordicOnCharacteristicChangedCallbackDelegate callback);

        [DllImport(NordicDll, EntryPoint = "set_on_rssi_changed_callback", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern void set_on_rssi_changed_callback(NordicOnRssiChangedCallbackDelegate callback);

        [DllImport(NordicDll, EntryPoint = "set_ble_adv_report_callback", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern void set_ble_adv_report_callback(BLEAdvReportCallbackDelegate callback);

        [DllImport(NordicDll, EntryPoint = "set_on_connection_state_changed_callback", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern void set_on_connection_state_changed_callback(NordicOnConnectionStateChangedDelegate callback);

        [DllImport(NordicDll, EntryPoint = "get_sd_version", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern UInt16 get_sd_version();


        /// <summary>
        /// The callbacks are registered before any adapter start, so nothing reported by the
        /// library is missed; the watchers are built here but stay idle until Start.
        /// </summary>
        internal BluetoothDongle()
        {
            solrivioLog = Global.GetLog();

            // Each delegate is kept in a field because the library holds only a function pointer;
            // a delegate that was garbage collected while registered would leave the native side
            // calling freed code.
            bleAdvReportCallback = new BLEAdvReportCallbackDelegate(ble_adv_report_handler);
            set_ble_adv_report_callback(bleAdvReportCallback);

            onCharacteristicReadCallbackDelegate = new NordicOnCharacteristicReadCallbackDelegate(on_characteristic_read_handler);
            set_on_characteristic_read_callback(onCharacteristicReadCallbackDelegate);

            onCharacteristicChangedCallbackDelegate = new NordicOnCharacteristicChangedCallbackDelegate(on_characteristic_changed_handler);
            set_on_characteristic_changed_callback(onCharacteristicChangedCallbackDelegate);

            nordicOnConnectionStateChangedDelegate = new NordicOnConnectionStateChangedDelegate(on_connection_state_changed);
            set_on_connection_state_changed_callback(nordicOnConnectionStateChangedDelegate);

            onRssiChangedCallbackDelegate = new NordicOnRssiChangedCallbackDelegate(on_rssi_changed);
            set_on_rssi_changed_callback(onRssiChangedCallbackDelegate);

            WqlEventQuery queryArrival = new("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2");
            WqlEventQuery queryRemove = new("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 3");

            arrival = new(queryArrival);
            removal = new(queryRemove);
            arrival.EventArrived += new EventArrivedEventHandler(Arrival_EventArrived);
            removal.EventArrived += new EventArrivedEventHandler(Removal_EventArrived);
        }

        private void Removal_EventArrived(object sender, EventArrivedEventArgs e)
        {
            CheckPort();
        }

        private void Arrival_EventArrived(object sender, EventArrivedEventArgs e)
        {
            CheckPort();
        }

        public State GetState()
        {
            return state;
        }

        /// <summary>
        /// Synchronized locks the instance, so watcher threads, power events and Start never run
        /// the check at the same time or claim a port twice.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void CheckPort()
        {               
            string? donglePort;

            // Returns the serial ports of USB devices matching this VID/PID pair; an empty array
            // means no dongle is plugged in.
            String[] availablePorts =  Usb.FindUsbSerialPorts("1915", "C00A");

            // If we have a dongle port, check if it's still available.
            if (currentDonglePort != null)
            {
                bool found = false;

                foreach (string port in availablePorts)
                {
                    if (port == currentDonglePort)
                    {
                        found = true;
                        break;
                    }
                }

                // The claimed port vanished: release the adapter and report Disconnect. If the
                // port is still present, nothing changes.
                if (found == false)
                {
                    Close();
                    this.state = State.Disconnect;
                    if (this.StateChanged != null)
                        this.StateChanged(state);
                }

                // With a port already claimed, the check never looks for another dongle, even if
                // more are listed.
                return;
            }

            // No dongle port yet, find the first one with the correct VID and PID
            if (availablePorts.Length > 0)
            {
                // if dongle is connected start it
                donglePort = availablePorts[0];

                // Claimed before starting, for example the first of ["COM5", "COM7"] gives COM5;
                // if StartAdapter returns non-zero, Close clears it so the next device event tries
                // again.
                currentDonglePort = donglePort;
                if (StartAdapter(donglePort) == 0)
                {
                    
                    softDeviceVersion = get_sd_version();
                    this.state = State.Connected;
                    
                    
                    if (this.StateChanged != null)
                        this.StateChanged(state);
                }
                else                
                    Close();                                              
            }
        }
       
         /// <summary>
         /// Runs on the library's callback; every report is converted, but only those with a
         /// non-empty device name reach subscribers.
         /// </summary>
         void ble_adv_report_handler(ble_adv_report_t report)
        {
            // The bytes are copied so subscribers hold a managed array rather than a pointer into
            // library memory.
            var manufacturerData = new Byte[report.manufacturer_data_length];
            Marshal.Copy(report.manufacturer_data, manufacturerData, 0, report.manufacturer_data_length);

            SolrivioBleAdvReport r;
            r.macAddress = ByteArrayToString(report.peer_addr.addr);
            r.deviceName = report.device_name;
            r.rssi = report.rssi;
            r.manufacturerId = report.manufacturer_id;
            r.manufacturerData = manufacturerData;

            if (r.deviceName != "" && AdvertisementReceivedHandler != null)
                AdvertisementReceivedHandler(r);
        }

        /// <summary>
        /// Formats bytes as upper-case hex joined by colons, last byte first:
        /// {0x01,0x02,0x03,0x04,0x05,0x06} gives "06:05:04:03:02:01".
        /// </summary>
        static string ByteArrayToString(byte[] ba)
        {
            System.Text.StringBuilder hex = new(ba.Length * 2);
           
            for (int i = ba.Length - 1; i > -1; i--)
            {
                if (i == ba.Length - 1)
                    hex.AppendFormat("{0:X2}", ba[i]);
                else
                    hex.AppendFormat(":{0:X2}", ba[i]);
            }
            return hex.ToString();
        }

        private void on_connection_state_changed(connection_t connection)
        {
     
            string macAddress = ByteArrayToString(connection.addr);
            // The 31-byte name buffer is decoded with the system default encoding and its NUL
            // padding trimmed, so "ABC" plus 28 zero bytes becomes "ABC".
            string deviceName = System.Text.Encoding.Default.GetString(connection.device_name).TrimEnd('\0');
            if (OnConnectionStateChanged != null)
                OnConnectionStateChanged(macAddress, deviceName, (ConnectionState)connection.state);
        }

        private void on_rssi_changed(Byte[] mac_address, SByte rssi)
        {
            string address = ByteArrayToString(mac_address);
            if (OnRssiChanged != null)
                OnRssiChanged(address, rssi);
        }

        private void on_characteristic_read_handler(UInt16 characteristicID, IntPtr data, Int32 length)
        {       
            // length bytes are copied from the library's buffer; a length of 0 yields an empty
            // array and still raises the event.
            byte[] managedArray = new byte[length];
            Marshal.Copy(data, managedArray, 0, length);
            if (OnCharacteristicRead != null)
                OnCharacteristicRead(characteristicID, managedArray);

            // Logs after subscribers have run, so the log line follows any work done in the event
            // handlers.
            SolrivioLog solrivioLog = Global.GetLog();
            solrivioLog.WriteLine("Received: " + length.ToString() + " from " + characteristicID.ToString());
        }
      
        private void on_characteristic_changed_handler(Byte[] macAddress, UInt16 characteristicID, IntPtr data, Int32 length)
        {
            string address = ByteArrayToString(macAddress);
            byte[] managedArray = new byte[length];
            Marshal.Copy(data, managedArray, 0, length);
            if (OnCharacteristicChanged != null)
                OnCharacteristicChanged(address, characteristicID, managedArray);
        }

        /// <summary>
        /// Returns false without doing anything if already started. The first CheckPort picks up a
        /// dongle that was plugged in before the watchers began, since they only report later
        /// changes.
        /// </summary>
        public bool Start()
        {
            if (started == false)
            {
                arrival.Start();
                removal.Start();

                SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
                CheckPort();
                started = true;
                return true;
            }
            return false;
        }

        public void ShowConsole()
        {
            show_console();
        }

        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                // Suspend closes the adapter and reports the dongle gone, as a removal does.
                // Because Close clears currentDonglePort, Resume finds the dongle again and
                // restarts the adapter.
                case PowerModes.Resume:
                    CheckPort();
                    break;
                case PowerModes.Suspend:
                    Close();
                    this.state = State.Disconnect;
                    if (this.StateChanged != null)
                        this.StateChanged(state);
                    break;
            }
        }

        /// <summary>
        /// Resets softDeviceVersion, so GetSoftDeviceVersion then returns "0", and clears
        /// currentDonglePort, so the next CheckPort searches for a dongle again.
        /// </summary>
        private void Close()
        {
            StopAdapter();
            softDeviceVersion = 0;
            currentDonglePort = null;
        }

        /// <summary>
        /// Unsubscribes and stops the watchers before closing, so no event can restart the adapter
        /// afterwards; state is set to Disconnect here without raising StateChanged.
        /// </summary>
        public bool Stop()
        {
            if (started == true)
            {
                SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;

                arrival.Stop();
                removal.Stop();
                Close();
                this.state = State.Disconnect;

                started = false;
                return true;
            }
            return true;
        }

        /// <summary>
        /// The text address is turned into bytes and handed to the library as the target to
        /// connect; the outcome arrives later through on_connection_state_changed.
        /// </summary>
        internal void Connect(string macAddress)
        {
            byte[] adr = Util.StringToReverseByteArray(macAddress);
            set_target_mac_address(adr);
        }

        internal void Disconnect(string macAddress)
        {
            byte[] adr = Util.StringToReverseByteArray(macAddress);
            remove_target_mac_address(adr);
        }

        /// <summary>
        /// True only when the library returns 0; the raw return value is logged either way.
        /// </summary>
        internal bool SendString(string macAddress, string message)
        {
            byte[] adr = Util.StringToReverseByteArray(macAddress);
            UInt32 returnValue = send_string(adr, message);
            Global.GetLog().WriteLine("Send String: " + returnValue.ToString());

            return (returnValue == 0);
        }

        /// <summary>
        /// Holds name, address, state and handle fields, of which only the address can be read,
        /// through GetAddress.
        /// </summary>
        internal class BluetoothDevice
        {
            string deviceName = string.Empty;
            string address = string.Empty;
            Byte connectionState;
            UInt16 connectionHandle;

            internal string GetAddress()
            {
                return address;
            }
        }

        /// <summary>
        /// Each entry is copied out of the library's buffer; the loop assumes the pointer addresses
        /// at least MaxConnection consecutive connection_t records.
        /// </summary>
        internal List<connection_t> getConnections()
        {
            
            int length = Marshal.SizeOf(typeof(connection_t));
            // read structure from pointer
            List<connection_t> returnList = new();
            IntPtr first = get_connections();            
            for (int i = 0; i < MaxConnection; ++i)
            {
                // Entry i is read at first + i × SizeOf(connection_t); with size S, entry 3 starts
                // at first + 3S.
                connection_t conn = (connection_t)Marshal.PtrToStructure(new IntPtr(first.ToInt64() + (length * i)), typeof(connection_t))!;
                // Only slots whose allocated byte is exactly 1 are returned, so an empty table
                // yields an empty list.
                if (conn.allocated == 1)
                    returnList.Add(conn); 
            }    
            return returnList;
        }

        /// <summary>
        /// Returns the version read when the adapter last started.
        /// </summary>
        public string GetSoftDeviceVersion()
        {
            // This one raw value is mapped to a fixed label.
            if (softDeviceVersion == 0xA5)
            {
                return "S132 5.1.0";
            }

            // Any other value, including 0 before a start or after Close, is returned as its
            // decimal number.
            return softDeviceVersion.ToString();
        }

        public bool IsStarted()
        {
            return started;
        }
    }
}
