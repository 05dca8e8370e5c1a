/*
 * Tests Update.Check against an HttpListener on a free loopback port, which serves bytes from an
 * in-memory dictionary keyed by URL path and answers 404 for any other path. The constructor
 * starts the listener and a background serve loop, and Dispose closes the listener and deletes the
 * temporary download folder. The test fills the dictionary, runs Check once with a valid list,
 * then removes the list so the next check fails.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using DradaZa.ConnectLib.DFU;
using Xunit;

namespace DradaZaSft.Tests
{
    /// <summary>
    /// Check for Updates against an update list served on 127.0.0.1 by the test itself.
    /// </summary>
    public class UpdateTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "sft-updates-" + Guid.NewGuid().ToString("N"));
        readonly HttpListener listener = new();
        readonly string prefix;
        readonly Dictionary<string, byte[]> files = new();

        public UpdateTests()
        {
            // Binding to port 0 lets the system pick a free port; the probe is stopped so the
            // HttpListener can take that port.
            TcpListener probe = new(IPAddress.Loopback, 0);
            probe.Start();
            prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(Serve);
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }
                // Lookup uses only the path, so a request for prefix + "list/updates.txt" matches
                // the key "/list/updates.txt".
                if (files.TryGetValue(context.Request.Url!.AbsolutePath, out byte[]? body))
                {
                    context.Response.OutputStream.Write(body);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void MissingPackagesAreKeptOnlyWhenTheirMd5MatchesAndPresentOnesAreLeftAlone()
        {
            byte[] package = Encoding.ASCII.GetBytes("new firmware");
            string md5 = Convert.ToHexString(MD5.HashData(package));
            // Rows are pipe-separated and mix CRLF and LF endings. The first row uses a relative
            // file path and a lowercase MD5. The second uses an absolute URL whose body "bad"
            // fails the hash. The third names a file already present.
            files["/list/updates.txt"] = Encoding.ASCII.GetBytes(
                "sft_1.0.22.zip|1.0.22|sft_1.0.22.zip|12|New|" + md5.ToLowerInvariant() + "\r\n" +
                "sft_1.0.23.zip|1.0.23|" + prefix + "files/bad.zip|3|Bad|" + md5 + "\n" +
                "sft_1.0.21.zip|1.0.21|sft_1.0.21.zip|3|Old|" + md5 + "\n");
            files["/list/sft_1.0.22.zip"] = package;
            files["/files/bad.zip"] = Encoding.ASCII.GetBytes("bad");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "sft_1.0.21.zip"), "kept");

            string message = new Update().Check(prefix + "list/updates.txt", folder);

            Assert.Equal("new firmware", File.ReadAllText(Path.Combine(folder, "sft_1.0.22.zip")));
            Assert.False(File.Exists(Path.Combine(folder, "sft_1.0.23.zip")));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(folder, "sft_1.0.21.zip")));
            Assert.Equal("Downloaded: sft_1.0.22.zip\nNot kept, the download did not match its MD5: sft_1.0.23.zip", message);

            // Without the list the server answers 404, which Check reports as a failed check
            // rather than throwing.
            files.Remove("/list/updates.txt");
            Assert.StartsWith("Unable to check for updates: ", new Update().Check(prefix + "list/updates.txt", folder));
        }
    }
}
