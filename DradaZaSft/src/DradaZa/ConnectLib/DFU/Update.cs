using System.IO;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Windows;
using DradaZa.Sft;

namespace DradaZa.ConnectLib.DFU
{
    /// <summary>
    /// Help → Check for Updates: reads the update list, one SftFirmwareUpdate.Update a line with
    /// its fields separated by '|', and downloads into firmware\sft each package whose name is not
    /// there yet, keeping it only when its MD5 matches.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class Update
    {
        /// <summary>
        /// Checks off the UI thread, then tells the user the outcome.
        /// </summary>
        public void Start()
        {
            string address = SftSettings.Default.UpdateListUrl;
            if (address == "")
            {
                address = SftFirmwareUpdate.SFT_UPDATES;
            }
            string folder = Path.Combine(Environment.CurrentDirectory, "firmware", "sft");
            new Thread(() => MessageBox.Show(Check(address, folder), "Check for Updates")).Start();
        }

        /// <summary>
        /// Returns the message for the user: what was downloaded and what failed its MD5 check,
        /// that the firmware is up to date, or why the check failed.
        /// </summary>
        internal string Check(string address, string folder)
        {
            List<string> downloaded = new();
            List<string> rejected = new();
            try
            {
                using HttpClient client = new();
                Uri listUri = new(address);
                foreach (string line in client.GetStringAsync(listUri).Result.Split('\n'))
                {
                    string[] fields = line.Trim().Split('|');
                    if (fields.Length < 6)
                    {
                        continue;
                    }
                    SftFirmwareUpdate.Update update = new(fields[0], fields[1], fields[2], fields[3], fields[4], fields[5]);
                    string path = Path.Combine(folder, update.name);
                    if (File.Exists(path))
                    {
                        continue;
                    }
                    byte[]? data = update.Download(client, listUri);
                    if (data == null)
                    {
                        rejected.Add(update.name);
                        continue;
                    }
                    Directory.CreateDirectory(folder);
                    File.WriteAllBytes(path, data);
                    downloaded.Add(update.name);
                }
            }
            catch (Exception e)
            {
                return "Unable to check for updates: " + (e.InnerException ?? e).Message;
            }

            string message = "";
            if (downloaded.Count > 0)
            {
                message += "Downloaded: " + string.Join(", ", downloaded) + "\n";
            }
            if (rejected.Count > 0)
            {
                message += "Not kept, the download did not match its MD5: " + string.Join(", ", rejected) + "\n";
            }
            return message == "" ? "The firmware is up to date." : message.TrimEnd();
        }
    }
}
