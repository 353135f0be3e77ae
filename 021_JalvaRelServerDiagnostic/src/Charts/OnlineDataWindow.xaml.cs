/*
 * A WPF window that shows live measurement data for one device and can record it to a file. The
 * constructor works out the display address and starts a background load of PdExpert settings.
 * Once the window has loaded, Start runs StartAsync on a worker thread, which gives the monitoring
 * reader the static GetMaster factory as its callback. GetMaster builds a Modbus master over USB,
 * a tunnel, TCP or a serial port, depending on the device attributes. Each data event is animated
 * on the UI thread and, while recording is on, appended to a temporary recording. Closing the
 * window offers to save that recording, then disposes the reader in the background.
 */
using JalvaRel.CommonObjects;
using JalvaRel.Data.IXVANOR;
using JalvaRel.IO;
using JalvaRel.IO.F73;
using JalvaRel.PdExpert;
using JalvaRel.Server.Diagnostic.Tools;
using JalvaRel.Server.Diagnostic.Tools.Properties;
using JalvaRel.Server.Tunnel;
using DRUsbNet;
using Modbus.Device;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using MySql.Data.MySqlClient;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// Interaction logic for OnlineDataWindow.xaml
    /// </summary>
    public partial class OnlineDataWindow : Window, INotifyPropertyChanged
    {
        #region Fields

        private RuntimePlayer _player;
        /// <summary>
        /// Primary channel to display; stays null until the caller passes one, the user picks one,
        /// or the first data event chooses a default.
        /// </summary>
        private int? _selected;
        /// <summary>
        /// Secondary channel passed alongside the primary one to the animation; set by
        /// Ctrl-clicking or by a request flagged as additional.
        /// </summary>
        private int? _additional;

        private readonly IMonitoringDataReader _loop;
        private readonly Device _device;
        private bool _isClosed;
        /// <summary>
        /// Host and port used instead of the device's own IP and PORT attributes, both for the
        /// title text and for direct TCP connections in GetMaster.
        /// </summary>
        private Tuple<string, int> _overrideIp;
        private PdExpertDBResultProvider _pdExpertDBResultProvider;

        /// <summary>
        /// Fires every ten minutes; if AutoClose is still true at a tick, the window closes itself.
        /// </summary>
        private readonly DispatcherTimer _closeTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
        private bool _autoClose = true;

        /// <summary>
        /// Cleared only by the auto-close timer, so an unattended close discards the recording
        /// instead of showing a save dialog.
        /// </summary>
        private bool _recSaveAllowed = true;

        /// <summary>
        /// Guards lazy creation of the recording player, because data events may arrive on a thread
        /// other than the UI thread.
        /// </summary>
        private readonly object _recLock = new();
        /// <summary>
        /// Serialises starting, stopping and disposing of the monitoring reader, so a stop or close
        /// cannot overlap a connection attempt.
        /// </summary>
        private readonly object _lock = new();

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the OnlineDataWindow class.
        /// </summary>
        public OnlineDataWindow(Device device, int? channel, Tuple<string, int> overrideIp = null)
        {
            // A non-empty ONLINE_IP attribute holds a port number and is paired with the database
            // server host. For example, a value of "5020" with a MySQL server at dbhost gives
            // (dbhost, 5020). This pairing takes precedence over the overrideIp argument.
            if (device.Attributes.ContainsKey((int)DeviceAttributeNames.ONLINE_IP) &&
                !string.IsNullOrEmpty(device.Attributes.GetAttribute((int)DeviceAttributeNames.ONLINE_IP)))
            {
                // GetServerIp returns null when the current data source is not an
                // IAdapterConnection, in which case the host part of the override is null.
                // Convert.ToInt32 throws on a non-numeric value, which aborts construction.
                _overrideIp = new(GetServerIp(), Convert.ToInt32(device.Attributes.GetAttribute((int)DeviceAttributeNames.ONLINE_IP)));
            }
            else
            {
                _overrideIp = overrideIp;
            }
            InitializeComponent();

            _closeTimer.Tick += _closeTimer_Tick;
            _closeTimer.Start();

            // The stored size is compared with the 800x600 defaults; see SetWindowSize.
            SetWindowSize(Settings.Default.OnlineDataW, Settings.Default.OnlineDataH, 800, 600, 0.75);

            // May be null if the channel-name query fails.
            runtimeChannel.ChannelNames = TryGetChannelNames(device);

            if (channel != null)
            {
                this._selected = channel.Value;
            }
            this._device = device;
            // The reader implementation is chosen by device type. The handler is attached here,
            // but data only flows after Start has run.
            this._loop = MonitoringDataReaderPlugins.GetMonitorDataReader(device.DeviceType);
            this._loop.NewDataObtained += _loop_NewDataObtained;

            // The busy text and title are set only when both IP and PORT exist. For tunnelled
            // devices, TunnelSettingsCallback later replaces them with the tunnel host.
            if (_device.Attributes.ContainsKey((int)DeviceAttributeNames.IP) &&
                _device.Attributes.ContainsKey((int)DeviceAttributeNames.PORT))
            {
                var ip = _device.Attributes.GetAttribute((int)DeviceAttributeNames.IP);
                var port = Convert.ToInt32(_device.Attributes.GetAttribute((int)DeviceAttributeNames.PORT));
                if (_overrideIp != null)
                {
                    ip = _overrideIp.Item1;
                    port = _overrideIp.Item2;
                }
                indicator.BusyContent = $"{JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Connecting} ({JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Connecting} - {ip}:{port})";
                Title = $"{JalvaRel.Server.Diagnostic.Tools.Properties.Resources.OnlinePdDataWindow} ({_device.Name} - {ip}:{port})";
            }

            // Runs off the UI thread so the database query does not block window creation;
            // LoadPdExpertSettings marshals its result back to the dispatcher.
            _ = Task.Factory.StartNew(() =>
            {
                LoadPdExpertSettings();
            });
        }

        #endregion

        #region Properties and events

        /// <summary>
        /// Bound through INotifyPropertyChanged. Turning it off keeps the window open, but the
        /// timer keeps ticking, so turning it back on lets the next tick close the window.
        /// </summary>
        public bool AutoClose
        {
            get { return _autoClose; }
            set
            {
                _autoClose = value;
                OnPropertyChanged(nameof(AutoClose));
            }
        }

        private void _closeTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (_autoClose)
                {
                    // The timer is stopped and saving is disabled before Close, because
                    // Window_Closing calls SaveRec, which reads _recSaveAllowed to delete rather
                    // than offer the recording.
                    _closeTimer.Stop();
                    _recSaveAllowed = false;
                    Close();
                }
            }
            catch { }
        }

        #endregion

        #region Methods

        /// <summary>
        /// When the stored size still equals the defaults, the window is sized to a fraction of the
        /// primary screen instead. For example, a 1920x1080 screen with factor 0.75 gives 1440x810.
        /// Any other stored size is applied as is.
        /// </summary>
        private void SetWindowSize(double w, double h, double dw = 800, double dh = 600, double factor = 0.75)
        {
            try
            {
                if (w == dw && h == dh)
                {
                    Width = SystemParameters.PrimaryScreenWidth * factor;
                    Height = SystemParameters.PrimaryScreenHeight * factor;
                }
                else
                {
                    Width = w;
                    Height = h;
                }
            }
            catch { }
        }

        /// <summary>
        /// Extracts the Server part of the MySQL connection string of the active data source, or
        /// returns null for other adapter types.
        /// </summary>
        private static string GetServerIp()
        {
            if (DataSourceAdapter.Current is IAdapterConnection adapterConnection)
            {
                MySqlConnectionStringBuilder stringBuilder = new MySqlConnectionStringBuilder(adapterConnection.ConnectionSettings);
                return stringBuilder.Server;
            }
            return null;
        }

        /// <summary>
        /// Builds a channel-number-to-name map from the database. For a duplicate key, only the
        /// first non-empty name is kept, and empty names are skipped. Any failure returns null
        /// rather than an empty map.
        /// </summary>
        public static Dictionary<int, string> TryGetChannelNames(Device device)
        {
            try
            {
                var result = new Dictionary<int, string>();
                var names = SqlCommands.GetChannelNamesById(device.Id);
                foreach (var item in names)
                {
                    if (!result.ContainsKey((int)item.Key))
                    {
                        if (!string.IsNullOrEmpty(item.Value))
                        {
                            result.Add((int)item.Key, item.Value);
                        }
                    }
                }
                return result;
            }
            catch
            {
                return null;
            }
        }

        private void LoadPdExpertSettings()
        {
            try
            {
                // The provider is created once and reused across calls.
                if (_pdExpertDBResultProvider == null)
                {
                    _pdExpertDBResultProvider = new PdExpertDBResultProvider();
                }
                var settings = _pdExpertDBResultProvider.GetNewStoragePdExpertSettings(_device.Id);
                if (settings != null)
                {
                    // The settings are applied asynchronously on the UI thread because this method
                    // runs on a worker task. When no settings are found, runtimeChannel keeps
                    // whatever it had.
                    _ = this.Dispatcher.BeginInvoke(new Action<PdExpertSettings>(s =>
                      {
                          runtimeChannel.PdExpertSettings = s;
                      }), settings);
                }
            }
            catch
            {

            }
        }

        #region Online process

        /// <summary>
        /// Handles each monitoring sample: chooses a default channel if none is set, draws the
        /// sample on the UI thread, then records it.
        /// </summary>
        private void _loop_NewDataObtained(object sender, MonitorDataObtainedEventArgs e)
        {
            try
            {
                if (e.Descriptor != null)
                {
                    // The default is the lowest-numbered enabled channel, and 0 when no channel is
                    // enabled. For example, with channels 3 and 7 enabled the choice is 3. This
                    // happens only once, since _selected then has a value.
                    if (!_selected.HasValue)
                    {
                        _selected = 0;
                        if (e.Descriptor != null)
                        {
                            if (e.Descriptor.Data.Any(d => d.IsEnabled))
                            {
                                var last = e.Descriptor.Data.OrderBy(d => d.Channel).FirstOrDefault(d => d.IsEnabled);
                                if (last != null)
                                {
                                    _selected = (int?)last.Channel;
                                }
                            }
                        }
                    }
                    // Invoke is synchronous, so Animate has finished before IsFiltered is read
                    // back from runtimeChannel and pushed to the reader for later samples.
                    _ = this.Dispatcher.Invoke(new Action<MonitorDataDescriptor>(data =>
                      {
                          runtimeChannel.Animate(data, _selected.Value, _additional, _loop, true);
                      }), e.Descriptor);
                    _loop.IsFiltered = runtimeChannel.IsFiltered;
                }
            }
            catch { }
            finally
            {
                // Placed in finally so samples are still recorded when drawing throws; ProcessRec
                // swallows its own errors.
                ProcessRec(e);
            }
        }

        #endregion

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region Rec

        private bool _isRec;

        /// <summary>
        /// The setter writes the field without raising PropertyChanged; the value used for
        /// recording comes from runtimeChannel_IsRecChanged.
        /// </summary>
        public bool IsRec
        {
            get { return _isRec; }
            set
            {
                _isRec = value;
            }
        }

        private void runtimeChannel_IsRecChanged(object sender, EventArgs e)
        {
            this._isRec = runtimeChannel.IsRec;
        }

        /// <summary>
        /// Appends a sample to the recording while recording is on. The player is created lazily,
        /// with a double-checked lock, in the system temp folder and stamped with the local time of
        /// the first recorded sample. Once created, it stays for the window's lifetime, so toggling
        /// recording off and on appends to the same file.
        /// </summary>
        private void ProcessRec(MonitorDataObtainedEventArgs e)
        {
            try
            {
                if (!_isRec)
                {
                    return;
                }

                if (_player == null)
                {
                    lock (_recLock)
                    {
                        if (_player == null)
                        {
                            var local = DateTime.Now;
                            _player = new RuntimePlayer(Path.GetTempPath(), local);
                        }
                    }
                }
                _player.Append(e);
            }
            catch { }
        }

        #endregion

        #region Tunnel

        /// <summary>
        /// Loads tunnel settings once and caches them in TunnelSettings.Current. Stored binary data
        /// is used when present and non-empty, and defaults otherwise. Any exception also resets
        /// the cache to defaults, so a non-null value is returned in every case shown.
        /// </summary>
        public static TunnelSettings GetTunnelSettings()
        {
            try
            {
                if (TunnelSettings.Current == null)
                {
                    var data = DataSourceAdapter.Current.GetStoredData("TULNNELSETTINGS");
                    if (data != null)
                    {
                        if (data.Data != null)
                        {
                            if (data.Data.Length > 0)
                            {
                                TunnelSettings.Current = TunnelSettings.LoadBinary(data.Data, true);
                            }
                        }
                    }
                    if (TunnelSettings.Current == null)
                    {
                        TunnelSettings.Current = TunnelSettings.Default();
                    }
                }
                return TunnelSettings.Current;
            }
            catch
            {
                TunnelSettings.Current = TunnelSettings.Default();
                return TunnelSettings.Current;
            }
        }

        /// <summary>
        /// Packs two 32-bit values into one 64-bit tunnel address; main is truncated to its low 32
        /// bits. BitConverter uses machine byte order, so on a little-endian machine main=5,
        /// additional=2 gives 2*2^32+5 = 8589934597.
        /// </summary>
        private static ulong CreateTunnelAddress(long main, uint additional)
        {
            using (var stream = new MemoryStream())
            {
                stream.Write(BitConverter.GetBytes((uint)main), 0, 4);
                stream.Write(BitConverter.GetBytes(additional), 0, 4);
                return BitConverter.ToUInt64(stream.ToArray(), 0);
            }
        }

        #endregion

        #region Modbus logic

        /// <summary>
        /// Creates a Modbus master from the first matching attribute set, in this order: USB
        /// adapter, tunnel by server connection, IP and PORT (tunnelled or direct TCP), then COM
        /// port. Devices with none of these get NotSupportedException. On any failure, the
        /// partially built master is disposed and the exception is rethrown to the caller.
        /// </summary>
        public static ModbusMaster GetMaster(Device device, Tuple<string, int> overrideIp, Action<TunnelSettings> tunnelSettingsCallback)
        {
            ModbusMaster result = null;
            try
            {
                if (device.Attributes.ContainsKey((int)DeviceAttributeNames.USB_ADAPTER))
                {
                    var adapter = new USBAdapter();
                    try
                    {
                        // The master is created before the IsOpen check so that the outer catch
                        // can dispose it if the adapter is not connected; the inner catch also
                        // closes and disposes the adapter itself.
                        result = ModbusSerialMaster.CreateRtu(adapter);
                        if (!adapter.IsOpen)
                        {
                            throw new Exception("USB adapter: Device is not connected!");
                        }
                        result.Transport.ReadTimeout = 1000;
                        result.Transport.WriteTimeout = 200;
                    }
                    catch
                    {
                        adapter.Close();
                        adapter.Dispose();
                        throw;
                    }
                }
                else if (device.Attributes.ContainsKey((int)DeviceAttributeNames.SERVER_CONNECTION_ID) &&
                    device.Attributes.ContainsKey((int)DeviceAttributeNames.TUNNEL_COM_PORT_ID) &&
                    device.Attributes.ContainsKey((int)DeviceAttributeNames.SLAVE_ADDRESS))
                {
                    // Only the exact attribute value "MODBUS TCP" selects the IP master; anything
                    // else, or no attribute, selects RTU framing.
                    var isIp = false;
                    if (device.Attributes.ContainsKey((int)DeviceAttributeNames.MODBUS_PROTOCOL))
                    {
                        if (device.Attributes.GetAttribute((int)DeviceAttributeNames.MODBUS_PROTOCOL) == "MODBUS TCP")
                        {
                            isIp = true;
                        }
                    }
                    var settings = GetTunnelSettings();
                    if (settings != null)
                    {
                        // Lets the window show the tunnel host instead of the device address.
                        tunnelSettingsCallback?.Invoke(settings);
                        var channel = Convert.ToUInt32(device.Attributes.GetAttribute((int)DeviceAttributeNames.TUNNEL_COM_PORT_ID));
                        var slave = Convert.ToUInt32(device.Attributes.GetAttribute((int)DeviceAttributeNames.SLAVE_ADDRESS));
                        // A non-empty CLIENT_VIRTUAL_UNIT_ID replaces the tunnel COM port id as
                        // the channel part of the tunnel address.
                        if (device.Attributes.ContainsKey((int)DeviceAttributeNames.CLIENT_VIRTUAL_UNIT_ID))
                        {
                            var value = device.Attributes.GetAttribute((int)DeviceAttributeNames.CLIENT_VIRTUAL_UNIT_ID);
                            if (!string.IsNullOrEmpty(value))
                            {
                                channel = Convert.ToUInt32(value);
                            }
                        }
                        var address = CreateTunnelAddress(channel, slave);
                        if (isIp)
                        {
                            result = ModbusIpMaster.CreateIp(new VirtualServerModbusAdapter(settings.ActualHost,
                                settings.Port,
                                address,
                                settings.Encryption,
                                settings.Password));
                        }
                        else
                        {
                            result = ModbusSerialMaster.CreateRtu(new VirtualServerModbusAdapter(settings.ActualHost,
                                settings.Port,
                                address,
                                settings.Encryption,
                                settings.Password));
                        }
                    }
                    else
                    {
                        throw new NotSupportedException();
                    }
                }
                else if (device.Attributes.ContainsKey((int)DeviceAttributeNames.IP) &&
                    device.Attributes.ContainsKey((int)DeviceAttributeNames.PORT))
                {
                    var isIp = false;
                    if (device.Attributes.ContainsKey((int)DeviceAttributeNames.MODBUS_PROTOCOL))
                    {
                        if (device.Attributes.GetAttribute((int)DeviceAttributeNames.MODBUS_PROTOCOL) == "MODBUS TCP")
                        {
                            isIp = true;
                        }
                    }
                    var settings = GetTunnelSettings();
                    // The tunnel is used only when the tunnel settings decide that the current
                    // MySQL connection needs one; otherwise the device is reached directly over
                    // TCP.
                    if (DataSourceAdapter.Current is IAdapterConnection current && settings != null &&
                        settings.TunnelNeededOnMySqlConnection(current.ConnectionSettings))
                    {
                        tunnelSettingsCallback?.Invoke(settings);
                        // Here the tunnel address combines the device's unique number with the
                        // configured additional value, unlike the previous branch, which uses the
                        // channel and slave address.
                        var key = CreateTunnelAddress(device.DeviceUniqueNumber, settings.AddressAdditional);
                        if (isIp)
                        {
                            result = ModbusIpMaster.CreateIp(new VirtualServerModbusAdapter(settings.ActualHost, settings.Port, key, settings.Encryption, settings.Password));
                        }
                        else
                        {
                            result = ModbusSerialMaster.CreateRtu(new VirtualServerModbusAdapter(settings.ActualHost, settings.Port, key, settings.Encryption, settings.Password));
                        }
                    }
                    else
                    {
                        var client = new TcpClient();
                        try
                        {
                            if (isIp)
                            {
                                result = ModbusIpMaster.CreateIp(client);
                            }
                            else
                            {
                                result = ModbusSerialMaster.CreateRtu(client);
                            }
                            var ip = device.Attributes.GetAttribute((int)DeviceAttributeNames.IP);
                            var port = Convert.ToInt32(device.Attributes.GetAttribute((int)DeviceAttributeNames.PORT));
                            // An override replaces both host and port, never just one.
                            if (overrideIp != null)
                            {
                                ip = overrideIp.Item1;
                                port = overrideIp.Item2;
                            }
                            client.Connect(ip, port);
                            // Direct TCP uses 5-second timeouts, compared with 1000 ms read
                            // timeouts on USB and serial.
                            result.Transport.ReadTimeout = 5000;
                            result.Transport.WriteTimeout = 5000;
                        }
                        catch
                        {
                            client.Close();
                            throw;
                        }
                    }
                }
                else if (device.Attributes.ContainsKey((int)DeviceAttributeNames.COMPORT))
                {
                    // BAUD_RATE, PARITY, DATA_BITS and STOP_BITS must all be present and
                    // parseable: a missing one reads as an empty string, and Convert or Enum.Parse
                    // then throws. Parity and stop bits must match .NET enum names such as "None"
                    // or "One".
                    var com = new SerialPort(device.Attributes.GetAttribute((int)DeviceAttributeNames.COMPORT),
                        Convert.ToInt32(device.Attributes.GetAttribute((int)DeviceAttributeNames.BAUD_RATE)),
                        (Parity)Enum.Parse(typeof(Parity), device.Attributes.GetAttribute((int)DeviceAttributeNames.PARITY)),
                        Convert.ToInt32(device.Attributes.GetAttribute((int)DeviceAttributeNames.DATA_BITS)),
                        (StopBits)Enum.Parse(typeof(StopBits), device.Attributes.GetAttribute((int)DeviceAttributeNames.STOP_BITS)));
                    try
                    {
                        result = ModbusSerialMaster.CreateRtu(com);
                        // The port is opened after the master is created; if opening fails, the
                        // port is closed and the outer catch disposes the master.
                        com.Open();
                        result.Transport.ReadTimeout = 1000;
                        result.Transport.WriteTimeout = 1000;
                    }
                    catch
                    {
                        com.Close();
                        throw;
                    }
                }
                else
                {
                    throw new NotSupportedException();
                }

                return result;
            }
            catch (Exception ex)
            {
                result?.Dispose();
                throw ex;
            }
        }

        #endregion

        private void runtimeChannel_ActionNeeded(object sender, RuntimeAction e)
        {
            switch (e)
            {
                case RuntimeAction.Start:
                    Start();
                    break;
                case RuntimeAction.Stop:
                    // Stopping runs on a worker task because StopAsync waits on _lock, which a
                    // connection attempt in StartAsync may be holding.
                    _ = Task.Factory.StartNew(() =>
                    {
                        StopAsync();
                    });
                    break;
                default:
                    break;
            }
        }

        #region Start

        /// <summary>
        /// Shows the busy indicator on the UI thread, then connects on a worker task; StartAsync
        /// clears the indicator when done.
        /// </summary>
        private void Start()
        {
            indicator.IsBusy = true;
            _ = Task.Factory.StartNew(() =>
            {
                StartAsync();
            });
        }

        /// <summary>
        /// Called from GetMaster on the reader's thread, so UI updates are posted through the
        /// dispatcher and any errors are ignored.
        /// </summary>
        private void TunnelSettingsCallback(TunnelSettings settings)
        {
            try
            {
                _ = this.Dispatcher.BeginInvoke(new Action<TunnelSettings>(s =>
                {
                    try
                    {
                        indicator.BusyContent = $"{JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Connecting} ({JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Connecting} - {s.ActualHost}:{s.Port})";
                        Title = $"{JalvaRel.Server.Diagnostic.Tools.Properties.Resources.OnlinePdDataWindow} ({_device.Name} - {s.ActualHost}:{s.Port})";
                    }
                    catch { }
                }), settings);
            }
            catch { }
        }

        private ModbusMaster GetMaster()
        {
            return GetMaster(_device, _overrideIp, TunnelSettingsCallback);
        }

        /// <summary>
        /// Disposes any previous master, gives the reader the factory and slave address, and starts
        /// it, all under _lock. If the window has closed in the meantime, neither errors nor the
        /// indicator reset are shown.
        /// </summary>
        private void StartAsync()
        {
            lock (_lock)
            {
                try
                {
                    DiposeLoopMaster();
                    _loop.Callback = GetMaster;
                    // The device address is cast to byte, so only its low 8 bits reach the reader.
                    _loop.SlaveAddress = (byte)_device.DeviceModebusAddress;
                    _loop.Start();
                    _ = Dispatcher.BeginInvoke(() =>
                    {
                        runtimeChannel.SetButtonState(RuntimeAction.Start);
                    });
                }
                catch (Exception ex)
                {
                    if (!_isClosed)
                    {
                        this.Dispatcher.BeginInvoke(() =>
                        {
                            this.runtimeChannel.SetButtonState(RuntimeAction.Stop);
                        });
                        _ = MessageBox.Show(ex.Message, JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                finally
                {
                    if (!_isClosed)
                    {
                        this.SetIndicatorBusy(false);
                    }
                }
            }
        }

        /// <summary>
        /// Errors while disposing an old master are ignored so that a restart can continue.
        /// </summary>
        private void DiposeLoopMaster()
        {
            try
            {
                if (_loop.Master != null)
                {
                    _loop.Master.Dispose();
                }
            }
            catch { }
        }

        /// <summary>
        /// Disposing the reader is the stop action; the next Start reuses the same reader instance.
        /// </summary>
        private void StopAsync()
        {
            lock (_lock)
            {
                try
                {
                    _loop.Dispose();
                }
                catch (Exception ex)
                {
                    _ = MessageBox.Show(ex.Message, JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void SetIndicatorBusy(bool isBusy)
        {
            _ = this.Dispatcher.BeginInvoke(new Action<bool>(b =>
              {
                  indicator.IsBusy = b;
              }), isBusy);
        }

        #endregion

        /// <summary>
        /// A Ctrl key held down at request time, or the additional flag, routes the channel to the
        /// secondary slot; otherwise it replaces the primary channel. The change takes effect on
        /// the next data event.
        /// </summary>
        private void runtimeChannel_ChannelNeeded(object sender, int number, bool additional)
        {
            if ((Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) || additional)
            {
                _additional = number;
            }
            else
            {
                _selected = number;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The order matters. The recording is saved first, while the dialog can still be shown.
        /// Then _isClosed suppresses messages from a running start, and the callback and event are
        /// detached so no new samples arrive. Only after that is the reader disposed on a worker
        /// task under _lock.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                SaveRec();
                _isClosed = true;
                this._loop.Callback = null;
                this._loop.NewDataObtained -= _loop_NewDataObtained;
                this.runtimeChannel.Save();
                Settings.Default.Save();
                // The size is stored only in the normal state, so a maximised or minimised size
                // never becomes the next default.
                if (this.WindowState == WindowState.Normal)
                {
                    Settings.Default.OnlineDataH = this.ActualHeight;
                    Settings.Default.OnlineDataW = this.ActualWidth;
                    Settings.Default.Save();
                }
                _ = Task.Factory.StartNew(() =>
                {
                    DisposeAsync();
                });

                runtimeChannel.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Closes the recording player and, unless saving was disabled by auto-close, asks where to
        /// save it. Choosing a file copies and then deletes the temporary file; cancelling deletes
        /// it. Failures in the first stage end silently, and later ones are shown in a message box.
        /// </summary>
        private void SaveRec()
        {
            try
            {
                try
                {
                    if (_player == null)
                    {
                        return;
                    }
                    _player.Dispose();

                    if (!_recSaveAllowed)
                    {
                        if (File.Exists(_player.Filename))
                        {
                            File.Delete(_player.Filename);
                        }
                        return;
                    }
                }
                catch { return; }
                if (!File.Exists(_player.Filename))
                {
                    return;
                }
                var dialog = new SaveFileDialog()
                {
                    DefaultExt = ".msrt",
                    FileName = Path.GetFileName(_player.Filename),
                    Filter = "Recorded data (.msrt)|*.msrt"
                };
                if (dialog.ShowDialog().GetValueOrDefault())
                {
                    File.Copy(_player.Filename, dialog.FileName, true);
                    File.Delete(_player.Filename);
                    // Conversion of the saved copy runs on a worker task, and its errors are
                    // ignored.
                    _ = Task.Factory.StartNew(TryConvert, dialog.FileName);
                }
                else
                {
                    File.Delete(_player.Filename);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void TryConvert(object state)
        {
            var filename = state as string;
            if (string.IsNullOrEmpty(filename))
            {
                return;
            }
            try
            {
                // The saved file is reopened with the false flag and converted with int.MaxValue
                // passed as the argument.
                using (var player = new RuntimePlayer(filename, false))
                {
                    player.Convert(int.MaxValue);
                }
            }
            catch { }
        }

        /// <summary>
        /// Takes _lock so disposal waits for any connection attempt in StartAsync to finish.
        /// </summary>
        private void DisposeAsync()
        {
            lock (_lock)
            {
                try
                {
                    _loop.Dispose();
                }
                catch { }
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }
    }
}
