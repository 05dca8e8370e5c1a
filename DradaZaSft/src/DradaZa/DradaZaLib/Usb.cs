using System.Management;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

namespace DradaZa.DradaZaLib
{
    [SupportedOSPlatform("windows")]
    public static class Usb
    {
        /// <summary>
        /// Returns the serial ports ("COM5") of the USB devices now present whose vendor and
        /// product ids (hex, e.g. "1915" and "C00A") match, from Windows' device list.
        /// </summary>
        public static string[] FindUsbSerialPorts(string vid, string pid)
        {
            string id = "VID_" + vid + "&PID_" + pid;
            List<string> ports = new();
            using ManagementObjectSearcher searcher = new("SELECT Name, PNPDeviceID FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'");
            foreach (ManagementBaseObject device in searcher.Get())
            {
                string? deviceId = device["PNPDeviceID"] as string;
                string? name = device["Name"] as string;
                if (deviceId != null && name != null && deviceId.Contains(id, StringComparison.OrdinalIgnoreCase))
                {
                    Match match = Regex.Match(name, @"\((COM\d+)\)");
                    if (match.Success)
                    {
                        ports.Add(match.Groups[1].Value);
                    }
                }
            }
            return ports.ToArray();
        }
    }
}
