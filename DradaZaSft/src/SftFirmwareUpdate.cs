using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using DradaZa.DradaZaLib;

namespace DradaZa.Sft
{
    class SftFirmwareUpdate
    {
        public static string SFT_UPDATES = "https://downloads.vendor.example/firmware/sft/updates.txt";

        /// <summary>
        /// One entry of the update list. All six values are kept as the strings given, with no
        /// parsing or checks, and only name can be read from outside the class.
        /// </summary>
        public class Update
        {
            public string name { get; set; }
            private string productVersion { get; set; }
            private string url { get; set; }
            private string size { get; set; }
            private string description { get; set; }
            private string md5 { get; set; }

            private Uri uri { get; set; }

            public Update(string name, string productVersion, string url, string size, string description, string md5)
            {
                this.name = name;
                this.productVersion = productVersion;
                this.url = url;
                this.size = size;
                this.description = description;
                this.md5 = md5;
            }

            /// <summary>
            /// Downloads the package from url, taken relative to the list's address when it is not
            /// absolute. Returns its bytes when their MD5 matches md5, and null when it does not.
            /// </summary>
            internal byte[]? Download(HttpClient client, Uri listUri)
            {
                uri = new Uri(listUri, url);
                byte[] data = client.GetByteArrayAsync(uri).Result;
                string hash = Convert.ToHexString(MD5.HashData(data));
                return string.Equals(hash, md5, StringComparison.OrdinalIgnoreCase) ? data : null;
            }
        }
    }
}
