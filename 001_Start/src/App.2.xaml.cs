using System;
using System.Threading;
using System.Windows;
using DradaZa;
using DradaZa.Sft;

namespace Start;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        _mutex = new Mutex(true, "e408f718-1749-11ec-9621-0242ac130002", out bool createdNew);
        if (!createdNew)
        {
            Environment.Exit(0);
        }

        base.OnStartup(e);

        var bluetoothDongle = Global.GetBluetoothDongle();
        bluetoothDongle.Start();
        var sftDevice = new SftDevice(bluetoothDongle);
        sftDevice.Start();
        var sftConfigWindow = new SftConfigWindow(sftDevice);
        sftConfigWindow.ShowDialog();
        sftDevice.Disconnect();
        Thread.Sleep(500);
        sftDevice.Stop();
        bluetoothDongle.Stop();

        Shutdown();
    }
}
