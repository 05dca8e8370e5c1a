using System.Reflection;

namespace DradaZa.DradaZaLib
{
    public static class Util
    {
        /// <summary>
        /// The inverse of BluetoothDongle.ByteArrayToString: "06:05:04:03:02:01" gives
        /// { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06 }, the order the adapter takes.
        /// </summary>
        public static byte[] StringToReverseByteArray(string macAddress)
        {
            string[] parts = macAddress.Split(':', StringSplitOptions.RemoveEmptyEntries);
            byte[] bytes = new byte[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                bytes[parts.Length - 1 - i] = Convert.ToByte(parts[i], 16);
            }
            return bytes;
        }

        /// <summary>
        /// Bit 0 is the lowest, so IsBitSet(5, 2) is true.
        /// </summary>
        public static bool IsBitSet(int value, int bit)
        {
            return (value & (1 << bit)) != 0;
        }

        /// <summary>
        /// The version of the program that is running.
        /// </summary>
        public static string GetVersion()
        {
            Version? version = (Assembly.GetEntryAssembly() ?? typeof(Util).Assembly).GetName().Version;
            return version?.ToString(3) ?? "";
        }
    }
}
