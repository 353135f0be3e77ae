/*
 * Edits a device's connection settings in a modal dialog and supplies three display converters.
 * The constructor fills the combo boxes, limits the choices by device kind, keeps a copy of the
 * current settings and binds the window straight to the device's SelectedConnection, so every edit
 * changes that object at once. OK or Enter keeps the edits, and Cancel or Escape puts the copy
 * back. The restore button clears the selection of a DeviceFolder. The converters turn protocol,
 * connection type and serial port values into readable captions.
 */
using System;
using System.Windows;
using System.IO.Ports;
using System.Linq;
using JalvaRel.IO;
using System.Windows.Data;
using System.Windows.Input;
using Privilix.Portable.DataModel;
using Privilix.Portable.Properties;

namespace Privilix.Portable
{
	/// <summary>
	/// Interaction logic for ConnectionWindow.xaml
	/// </summary>
	public partial class ConnectionWindow : Window
	{
		/// <summary>
		/// Copy taken when the window opens, used by cancel_Click to undo live edits; it stays null
		/// when the device had no selection, and cancel then sets SelectedConnection back to null.
		/// </summary>
		private readonly ConnectionSettings _deviceConnection;
		private readonly IDeviceConnection _device;

		public ConnectionWindow(IDeviceConnection device)
		{
			_device = device;
			InitializeComponent();
			bool canchangeProtocol = true;
			// A folder takes the protocol lock from its parent device; a folder without a parent,
			// or any other device kind, leaves the protocol editable.
			if (device is PortableDevice pd)
				canchangeProtocol = pd.CanChangeProtocol;
			else if (device is DeviceFolder df && df.ParentDevice != null)
				canchangeProtocol = df.ParentDevice.CanChangeProtocol;

			zoneBox.ItemsSource = TimeZoneInfo.GetSystemTimeZones();
			protocol.ItemsSource = Enum.GetValues(typeof(Protocol));
			protocol.IsEnabled = canchangeProtocol;
			GetComs();
			speedCombo.ItemsSource = new int[] { 9600, 14400, 19200, 38400, 57600, 115200, 230400, 460800 };
			parityCombo.ItemsSource = Enum.GetValues(typeof(Parity));
			sbCombo.ItemsSource = Enum.GetValues(typeof(StopBits));
			// UDPClient is never offered, and a USB-only PortableDevice is narrowed further to
			// Serial alone.
			var types = from t in Enum.GetValues(typeof(ConnectionSettings.ConnectionType)).OfType<ConnectionSettings.ConnectionType>()
						where t != ConnectionSettings.ConnectionType.UDPClient
						select t;
			if (device is PortableDevice pdd && pdd.UsbConnectionOnly)
			{
				types = from i in types where i == ConnectionSettings.ConnectionType.Serial select i;
			}

			restoreConnection.Visibility = device is DeviceFolder ? Visibility.Visible : Visibility.Collapsed;

			ConnectionType.ItemsSource = types;
			if (device.SelectedConnection != null)
				this._deviceConnection = device.SelectedConnection.Clone();
			else
				_device.SelectedConnection = new ConnectionSettings();

			// With no port chosen, the first name found by GetComs is written into the settings;
			// ItemsSource is null when GetComs failed, so nothing is assigned then.
			if (string.IsNullOrEmpty(_device.SelectedConnection.Com))
			{
				if (comCombo.ItemsSource != null)
				{
					var f = comCombo.ItemsSource.OfType<string>().FirstOrDefault();
					if (!string.IsNullOrEmpty(f))
						device.SelectedConnection.Com = f;
				}

				comCombo.SelectedIndex = 0;
			}
				

			this.DataContext = device.SelectedConnection;

		}

		/// <summary>
		/// Any error while listing port names is swallowed, leaving comCombo without items.
		/// </summary>
		private void GetComs()
		{
			try
			{
				comCombo.ItemsSource = SerialPort.GetPortNames();
			}
			catch
			{
			}
		}

		

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
			Close();
		}

		private void cancel_Click(object sender, RoutedEventArgs e)
		{
			if (_deviceConnection == null)
				_device.SelectedConnection = null;
			else
				_device.SelectedConnection.Restore(_deviceConnection);
			DialogResult = false;
			Close();
		}

		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.Return:
					Button_Click(null, null);
					break;

				case Key.Escape:
					cancel_Click(null, null);
					break;

				default:
					break;
			}

		}

		private void restoreConnection_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Only a DeviceFolder shows this button, and the reset needs a Yes answer. The
				// window closes with DialogResult true, so the caller gets the null selection as
				// an accepted result. Errors are ignored and the window stays open.
				if (_device is DeviceFolder && MessageBox.Show(Properties.Resources.AreYouSure, this.Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
				{
					this._device.SelectedConnection = null;
					DialogResult = true;
					Close();
				}
			}
			catch 
			{
				
			}

		}
	}



	/// <summary>
	/// One-way display mapping: the two Modbus values get spaced names, while other protocols and
	/// non-Protocol values are returned unchanged.
	/// </summary>
	internal sealed class ProtocolConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value is Protocol protocol)
			{
				switch (protocol)
				{
					case Protocol.ModbusRtu:
						return "Modbus RTU";

					case Protocol.ModbusTcp:
						return "Modbus TCP";

					default:
						break;
				}
			}


			return value;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}

	/// <summary>
	/// TCPClient and UDPClient get spaced captions, other types their enum name, and non-enum
	/// values pass through.
	/// </summary>
	internal sealed class ConnectionTypeConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value is ConnectionSettings.ConnectionType connectionType)
			{
				switch (connectionType)
				{
					case ConnectionSettings.ConnectionType.TCPClient:
						return "TCP Client";

					case ConnectionSettings.ConnectionType.UDPClient:
						return "UDP Client";						

					default:
						return value.ToString();
				}
			}


			return value;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}

	internal sealed class SerialPortConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			var port = value as string;
			if (string.IsNullOrEmpty(port))
				return port;

			return GetCaption(port);
		}

		/// <summary>
		/// Looks up a Plug and Play device caption that names the port through WMI, escaping
		/// backslashes and quotes for the WQL string. LIKE '%COM3%' also matches COM31, so the
		/// caption must contain "(COM3)": "USB Serial Port (COM3)" is returned, while a caption
		/// ending "(COM31)" is skipped. With no match or any WMI error, the bare port name comes
		/// back.
		/// </summary>
		public static string GetCaption(string port)
		{
			try
			{
				var escaped = port.Replace("\\", "\\\\").Replace("'", "\\'");
				var request = string.Format("SELECT Caption FROM Win32_PnPEntity where Caption like '%{0}%'", escaped);
				using (var searcher = new System.Management.ManagementObjectSearcher(@"root\CIMV2", request))
				{
					foreach (var item in searcher.Get())
					{
						var val = item["Caption"];
						if (val != null && !string.IsNullOrEmpty(val.ToString()))
						{
							var si = val.ToString();
							if (si.Contains(string.Format("({0})", port)))
							{
								return si;
							}
						}
					}
				}
				return port;
			}
			catch
			{
				return port;
			}

		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}


}
