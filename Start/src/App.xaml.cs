/*
 * Allows one running instance, starts a Bluetooth dongle and an SftDevice on it, shows a modal
 * config window, then disconnects and stops both in reverse order before shutting down.
 */
using System;
using System.Threading;
using System.Windows;
using DradaZa;
using DradaZa.Sft;
using DradaZa.DradaZaLib;

namespace Start
{
    /// <summary>
    /// App.xaml 的互動邏輯
    /// </summary>
    public partial class App : Application
    {
        private Mutex? _mutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            bool createdNew;
            // A second instance finds the named mutex already present, so createdNew is false.
            _mutex = new Mutex(true, "e408f718-1749-11ec-9621-0242ac130002", out createdNew);
            if (!createdNew)
            {
                Environment.Exit(0);
            }
            base.OnStartup(e);
            var dongle = Global.GetBluetoothDongle();
            dongle.Start();
            var sft = new SftDevice(dongle);
            sft.Start();

            var window = new SftConfigWindow(sft);
            // ShowDialog blocks until the window closes, so the teardown below runs only
            // afterwards.
            window.ShowDialog();

            sft.Disconnect();
            Thread.Sleep(500);
            sft.Stop();

            dongle.Stop();

            Shutdown();
        }
    }
}
