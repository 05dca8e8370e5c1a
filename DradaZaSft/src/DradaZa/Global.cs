using System.Runtime.Versioning;
using DradaZa.DradaZaLib;

namespace DradaZa
{
    /// <summary>
    /// Holds the one dongle and the one log that every window and device shares. Each is made on
    /// first use.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class Global
    {
        private static readonly object sync = new();
        private static SolrivioLog? solrivioLog;
        private static BluetoothDongle? bluetoothDongle;
        private static bool started;

        /// <summary>
        /// Every SftDevice calls this. Only the first call logs the start; later calls do nothing.
        /// </summary>
        public static void Start()
        {
            lock (sync)
            {
                if (started)
                {
                    return;
                }
                started = true;
            }
            GetLog().WriteLine("Started version " + Util.GetVersion());
        }

        public static SolrivioLog GetLog()
        {
            lock (sync)
            {
                return solrivioLog ??= new SolrivioLog();
            }
        }

        public static BluetoothDongle GetBluetoothDongle()
        {
            lock (sync)
            {
                return bluetoothDongle ??= new BluetoothDongle();
            }
        }
    }
}
