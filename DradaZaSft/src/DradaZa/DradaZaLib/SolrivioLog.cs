using System.Runtime.Versioning;
using System.Windows;

namespace DradaZa.DradaZaLib
{
    /// <summary>
    /// The program's log: each line is kept with the time it was written, and View → Log lists
    /// them. Lines come from device and dongle threads as well as the UI thread.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class SolrivioLog
    {
        private readonly List<string> lines = new();

        public void WriteLine(string text)
        {
            lock (lines)
            {
                lines.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text);
            }
        }

        /// <summary>
        /// Opens a window listing the lines written so far.
        /// </summary>
        public void ShowLogWindow(Window owner)
        {
            string[] snapshot;
            lock (lines)
            {
                snapshot = lines.ToArray();
            }
            SolrivioLogWindow solrivioLogWindow = new SolrivioLogWindow(snapshot);
            solrivioLogWindow.Owner = owner;
            solrivioLogWindow.Show();
        }
    }
}
