/*
 * Runs a text console that sends each typed line to a Modbus device as a user string function and
 * prints the reply. When the window gets a connection with a ValdConnection, its master and
 * address are used and the settings panel is hidden. Otherwise ConsoleSettings choose USB or TCP,
 * host, port and address. Pressing Enter disables the window and sends the caret's line on a
 * worker task, and AppendLine enables it again on the UI thread once a reply or an error arrives.
 * Settings and the encoding's code page are loaded on Loaded and saved on Closing.
 */
using JalvaRel.IO;
using Privilix.Portable.Properties;
using netExtensionLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JalvaRel.CommonControlos;
using Modbus.Device;
using Modbus.IO;
using DRUsbNet;
using netExtensionLib.Xml;

namespace Privilix.Portable
{
	/// <summary>
	/// Interaction logic for Console71Window.xaml
	/// </summary>
	public partial class Console71Window : Window, INotifyPropertyChanged
	{
		private IDeviceConnection _connection;
		private ConsoleSettings _settings = new ConsoleSettings();
		public Console71Window(IDeviceConnection connection)
		{
			InitializeComponent();
			modeCombo.ItemsSource = Enum.GetValues(typeof(ConsoleSettings.ConsoleMode));
			GetEncogingList();
			consoleBox.HintSource = ACRTbF71Commands.Items;
			this._connection = connection;
			if (_connection != null && _connection.ValdConnection != null)
			{
				Title = string.Format("{0} {1} {2}: {3}", Properties.Resources.Console, _connection.ValdConnection, Properties.Resources.ModbusAddress, _connection.ValdConnection.ModbusAddress);
				settingsPanel.Visibility = Visibility.Collapsed;
			}
		} 

		private void GetEncogingList()
		{
			var res = new List<Encoding>();
			try
			{
				res.Add(Encoding.ASCII);
				// Code page 1251 is added second; if getting it throws, the list still holds ASCII
				// and the finally block shows it.
				res.Add(Encoding.GetEncoding(1251));
			}
			catch 
			{
			}
			finally
			{
				encCombo.ItemsSource = res;
				// Restores the encoding saved by this_Closing, matched by code page; with no
				// match, _selected keeps its ASCII default.
				var selected = res.FirstOrDefault(e => e.CodePage == Properties.Settings.Default.ConsoleEncoding);
				if (selected != null)
				{
					Selected = selected;
				}
			}
			
		}

		public ConsoleSettings Settings { get { return _settings; } set { _settings = value; OnPropertyChanged(); } }

		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		private void this_Loaded(object sender, RoutedEventArgs e)
		{
			
			try
			{
				if (!string.IsNullOrEmpty(Properties.Settings.Default.ConsoleSettings))
				{
					// The whole object is replaced through the property so PropertyChanged reports
					// Settings; a stored string that fails to deserialize is shown as an error and
					// the defaults stay.
					this.Settings = Properties.Settings.Default.ConsoleSettings.StringDeserializeAs<ConsoleSettings>();
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private void this_Closing(object sender, CancelEventArgs e)
		{
			try
			{
				if (_selected != null)
					Properties.Settings.Default.ConsoleEncoding = _selected.CodePage;
				Properties.Settings.Default.ConsoleSettings = Settings.StringSerializeAs();
				Properties.Settings.Default.Save();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		

		/// <summary>
		/// Builds a new master for each command, and the caller owns and disposes it. A passed-in
		/// connection takes precedence over the console settings.
		/// </summary>
		private ModbusMaster GetMaster()
		{
			if (_connection != null && _connection.ValdConnection != null)
				return _connection.ValdConnection.CreateModbusMaster();

			if (_settings.Mode == ConsoleSettings.ConsoleMode.USB)
			{
				var usbAdapter = new USBAdapter();
				try
				{
					var master = ModbusSerialMaster.CreateRtu(usbAdapter);
					// The adapter's open state is checked only after the master wraps it; a closed
					// adapter, like any other failure here, disposes the adapter before
					// rethrowing.
					if (!usbAdapter.IsOpen)
						throw new Exception("USB adapter: Device is not connected!");
					master.Transport.ReadTimeout = 1000;
					master.Transport.WriteTimeout = 1000;
					return master;
				}
				catch 
				{
					usbAdapter.Dispose();
					throw;
				}
		
			}
			else
			{
				var tcpClient = new TcpClient();
				// RTU framing is carried over the TCP stream, not Modbus TCP framing; a failed
				// connect disposes both the client and the master.
				var master = ModbusSerialMaster.CreateRtu(tcpClient);
				try
				{
					tcpClient.Connect(_settings.Ip, _settings.Port);
					master.Transport.ReadTimeout = 5000;
					master.Transport.WriteTimeout = 5000;
					return master;
				}
				catch (Exception ex)
				{
					tcpClient.Dispose();
					master.Dispose();
					throw ex;
				}
			}	
		}

		private Encoding _selected = Encoding.ASCII;
		public Encoding Selected { get { return _selected; } set { _selected = value; OnPropertyChanged(); } }

		public byte GetAddress()
		{
			if (_connection != null && _connection.ValdConnection != null)
				return _connection.ValdConnection.ModbusAddress;
			else
				return _settings.ModbusAddress;
		}

		

		private string SendCommand(string command, ModbusMaster master)
		{
			// An empty line sends no request and prints an empty line.
			if (string.IsNullOrEmpty(command))
				return string.Empty;
				
			// The command is encoded with the selected encoding and the reply's custom data is
			// decoded with the same one, so the device must use it too.
			var rec = master.UserStrFunctionCode(GetAddress(),
				_selected.GetBytes(command));

			return _selected.GetString(rec.CustomDataArray.ToArray());
		}

		private void StartSend(object state)
		{
			try
			{
				using (var master = GetMaster())
				{
					// Every exception, including connection failures, is printed rather than
					// thrown, so AppendLine always runs and enables the window again.
					AppendLine(SendCommand(state.ToString(), master));
				}
			}
			catch (Exception ex)
			{
				AppendLine(ex.Message);
			}
		}

		private void consoleBox_KeyDown(object sender, KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.Return:
					// The window stays disabled until AppendLine runs, which blocks a second send
					// while one is pending.
					root.IsEnabled = false;
					try
					{
						// Sends the line under the caret, which need not be the last line, with
						// its line break stripped.
						var index = consoleBox.GetLineIndexFromCharacterIndex(consoleBox.CaretIndex);
						var line = consoleBox.GetLineText(index).Replace(Environment.NewLine, string.Empty);
						
						Task.Factory.StartNew(s => StartSend(s), line);
					}
					catch (Exception ex)
					{
						AppendLine(ex.Message);
					}
					

					break;

				default:
					break;
			}
		}

		private void AppendLine(string text)
		{
			// Called from the worker task, so the UI work is queued to the dispatcher. The text is
			// framed by line breaks and the caret moves to the end, ready for the next command.
			Dispatcher.BeginInvoke(new Action<string>((s) =>
			{
				consoleBox.AppendText(string.Format("{0}{1}{0}", Environment.NewLine, s));
				root.IsEnabled = true;
				consoleBox.Focus();
				consoleBox.CaretIndex = int.MaxValue;
			}), System.Windows.Threading.DispatcherPriority.Background, text);
		}

		private void this_KeyDown(object sender, KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.Escape:
					Close();
					break;
				default:
					break;
			}
		}
	}

	public class ConsoleSettings : INotifyPropertyChanged
	{
		public enum ConsoleMode
		{
			TCP,
			USB
		}

		[System.Xml.Serialization.XmlIgnore]
		public string Header
		{
			get
			{
				if (_mode == ConsoleSettings.ConsoleMode.USB)
				{
					return string.Format("{0} USB {1}: {2}", Resources.Console, Resources.ModbusAddress, ModbusAddress);
				}
				else
				{
					return string.Format("{0} {1}:{2} {3}: {4}", Resources.Console, Ip, Port, Resources.ModbusAddress, ModbusAddress);
				}
			}
		}

		private ConsoleMode _mode;
		public ConsoleMode Mode
		{
			get { return _mode; }
			set
			{
				// Header and TcpVisible depend on the mode, so their changes are raised too.
				_mode = value;
				OnPropertyChanged();
				OnPropertyChanged("Header");
				OnPropertyChanged("TcpVisible");
			}
		}

		/// <summary>
		/// Hides the host and port fields in USB mode.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		public System.Windows.Visibility TcpVisible
		{
			get
			{
				if (_mode == ConsoleMode.USB)
					return System.Windows.Visibility.Collapsed;
				else
					return System.Windows.Visibility.Visible;
			}
		}

		/// <summary>
		/// Defaults are local host, port 502 and address 1; Mode starts as TCP, the first enum
		/// value.
		/// </summary>
		private string _ip = "127.0.0.1";
		public string Ip
		{
			get { return _ip; }
			set { _ip = value; OnPropertyChanged(); OnPropertyChanged("Header"); }
		}
		private int _port = 502;
		public int Port
		{
			get { return _port; }
			set { _port = value; OnPropertyChanged(); OnPropertyChanged("Header"); }
		}

		private byte _modbusAddress = 1;
		public byte ModbusAddress
		{
			get { return _modbusAddress; }
			set { _modbusAddress = value; OnPropertyChanged(); OnPropertyChanged("Header"); }
		}

		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}

	
}
