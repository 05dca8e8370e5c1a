/*
 * Shows a window that stays open until the user confirms the daily clean or the device
 * disconnects. Confirming writes today's date to the device and closes the window. The window
 * listens for connection changes only between Loaded and Closed, and it cancels any other close
 * attempt.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using static DradaZa.DradaZaLib.BluetoothDongle;

namespace DradaZa.Sft
{
	/// <summary>
	/// Interaction logic for SftDailyClean.xaml
	/// </summary>
	[SupportedOSPlatform("windows")]
	public partial class SftDailyClean : Window
	{
		private SftDevice sftDevice;
		/// <summary>
		/// While false, Window_Closing cancels every close; it is set true just before each Close
		/// call.
		/// </summary>
		bool closeFlag = false;

		public SftDailyClean(SftDevice sftDevice)
		{
			this.sftDevice = sftDevice;
			this.InitializeComponent();
			this.Loaded += SftDailyClean_Loaded;
			this.Closed += SftDailyClean_Closed;
		}

		private void SftDailyClean_Closed(object? sender, EventArgs e)
		{
			sftDevice.ConnectionStateChanged -= SftDevice_ConnectionStateChanged;
		}

		private void SftDailyClean_Loaded(object sender, RoutedEventArgs e)
		{
			sftDevice.ConnectionStateChanged += SftDevice_ConnectionStateChanged;
		}

		private void SftDevice_ConnectionStateChanged(ConnectionState connectionState)
		{
			// BeginInvoke queues the flag change and Close on the window's dispatcher.
			if (connectionState == ConnectionState.Disconnected)
			{
				//close on disconnect
				this.Dispatcher.BeginInvoke(() => { closeFlag = true; Close(); });
			}
		}

		private void ConfirmButton_Click(object sender, RoutedEventArgs e)
		{
			// Invariant culture keeps the "/" separators whatever the user's regional settings
			// are.
			string date = DateTime.Now.ToString("dd/MM/yy", CultureInfo.InvariantCulture);
			sftDevice.WriteCleanDate(date);
			closeFlag = true;
			this.Close();
		}

		private void Window_Closing(object sender, CancelEventArgs e)
		{
			// Blocks closing through the title bar or Alt+F4 until confirm or disconnect has set
			// the flag.
			if (!closeFlag)
				e.Cancel = true;
		}
	}
}
