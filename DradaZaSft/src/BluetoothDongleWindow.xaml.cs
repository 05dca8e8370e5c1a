using System.Runtime.Versioning;
using System.Windows;

namespace DradaZa.Sft
{
    /// <summary>
    /// Shown while no dongle is plugged in. SftConfigWindow closes it when the dongle arrives;
    /// closing it without one closes SftConfigWindow too.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public partial class BluetoothDongleWindow : Window
    {
        public BluetoothDongleWindow()
        {
            InitializeComponent();
        }
    }
}
