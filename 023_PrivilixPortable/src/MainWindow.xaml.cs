/*
 * Implements the main window's startup and its background device handling. The constructor sets
 * the culture, then either shows a playback window and exits, or builds the UI: it restores the
 * sidebar width, fills the language menu, binds the device tree and starts two timers and a plugin
 * load. USB arrival events from the drive detector and the 30-second battery timer both lead to
 * worker threads. These threads query the USB device over Modbus with a DEVICETYPE command and
 * match the reply to an entry in the shared device list. They then push battery info and
 * connection state back to the UI through the Dispatcher, and a USB check also runs route and
 * clock checks that may open dialogs. The flags _deviceDetectorChecking and _lactUsbCheck, set
 * under _usbCheckLock, keep these paths from querying the device together or too often.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Net;
using System.Printing;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using CustomControls.WPF.Theme.Silver;
using JalvaRel.CommonControlos;
using JalvaRel.CommonObjects;
using JalvaRel.Configuration;
using JalvaRel.Configuration.Plugins;
using JalvaRel.Data;
using JalvaRel.Filtering;
using JalvaRel.IO;
using JalvaRel.IO.F73;
using JalvaRel.PdExpert;
using JalvaRel.Plugins.Vmd;
using JalvaRel.Reporting;
using JalvaRel.Server.Diagnostic.Tools;
using DRUsbNet.Standard;
using Privilix.Portable.Battery;
using Privilix.Portable.DataModel;
using IniFile = JalvaRel.Configuration.IniFile;

using Privilix.Portable.ParamTrend;
using Privilix.Portable.Properties;
using ModbusExtensions.Exceptions;
using Modbus.Device;
using netExtensionLib.Xml;
using Odyssey.Controls;
using Odyssey.Controls.Classes;
using OxyPlot;
using TORROZO.Conversion.Zaltadex;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Privilix.Portable
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		private readonly object _lockMeasure = new object();
		private DeviceFolder _cutFolder = null;
		private DeviceFolder _copyFolder = null;
		/// <summary>
		/// Shared device list whose Items feed the device tree. The USB and battery checks also
		/// scan it from worker threads.
		/// </summary>
		private readonly DeviceList _devices = new DeviceList();
		/// <summary>
		/// Receives window messages through the hook added in OnSourceInitialized and raises
		/// DeviceAdded on arrivals.
		/// </summary>
		private readonly DriveDetector _driveDetector = new DriveDetector();
		private readonly object _lock = new object();
		private string _nameBeforeRename = null;
		private SeriesProcessor _seriesProc = null;
		internal bool _synchronizeFlag = false;
		/// <summary>
		/// Interval of 2 minutes (120000 ms). It is started in the constructor.
		/// </summary>
		private readonly System.Timers.Timer _timer = new System.Timers.Timer(TimeSpan.FromMinutes(2).TotalMilliseconds);
		/// <summary>
		/// Interval of 30 seconds (30000 ms) for the battery poll. The handler stops the timer
		/// while it works, so polls never overlap.
		/// </summary>
		private readonly System.Timers.Timer _batteryTimer = new System.Timers.Timer(TimeSpan.FromSeconds(30).TotalMilliseconds);
		/// <summary>
		/// Serializes CheckConnectionAsync runs that start on different worker threads.
		/// </summary>
		private readonly object _usbCheckLock = new object();
		/// <summary>
		/// Time of the last USB query. It starts 10 seconds in the past, so the first arrival event
		/// passes the 0.5 second throttle.
		/// </summary>
		private DateTime _lactUsbCheck = DateTime.Now.Subtract(TimeSpan.FromSeconds(10));

		private bool _canHandleTreeSelectedEvent = true;
		private TreeViewItem dragOveredItem;
		private Point _startPoint = new Point();
		private readonly object _settingsFileLock = new object();
		private DateTime _configReopen = DateTime.Now;
		/// <summary>
		/// True while CheckConnectionAsync runs. The drive handler and the battery poll skip their
		/// work while it is set.
		/// </summary>
		private bool _deviceDetectorChecking = false;
		/// <summary>
		/// Minimum gap in seconds between USB queries triggered by arrival events.
		/// </summary>
		private const double USB_CHECK_INTERVAL = 0.5;
		/// <summary>
		/// Clock dialog currently shown, if any. CheckTimeAndRoutes closes an earlier one before
		/// opening a new one.
		/// </summary>
		private TimeWindow _timeWindow;
		private bool _isDraggingMeasure = false;
		private bool _isAborted = false;
		private FoldersMeasuresWindow _foldersMeasuresWindow;
		private bool _isSeriesBound;
		private FrameworkElement _popupPlacement;
		private Point _treeDownPoint;

		/// <summary>
		/// The culture is set before InitializeComponent, so the resources and the Language
		/// override apply to the elements it creates.
		/// </summary>
		public MainWindow()
		{
			try
			{
                this.SetCulture(Settings.Default.DefaultLanguage);
                // In playback mode the playback dialog is shown modally here. The process exits
                // when it closes, so the rest of the window is never built.
                if (this.TryStartOnline())
                {
                    Environment.Exit(0);
                    return;
                }
				this.InitializeComponent();
                this.GlobalSettings();
                this.RestoreSettings();
                
                // The converter resource gets a back-reference to this window. If the resource is
                // absent or of another type, this step is skipped.
                CustomToolsConverter c = this.Resources["customToolsConverter"] as CustomToolsConverter;
				if (c != null)
				{
					c.Parent = this;
				}
                this.InitLanguageMenu();
				// The tree is bound to the live Items collection, so changes to the device list
				// show up in the tree.
				this.deviceTree.ItemsSource = this._devices.Items;
                SkinManager.SkinId = Odyssey.Controls.Classes.SkinId.Arctic;
				// The description panel's DataContext follows the tree selection, so it always
				// reflects the selected node.
				this.descriptionBox.SetBinding(DataContextProperty, new Binding { Source = this.deviceTree, Path = new PropertyPath("SelectedItem") });
				this._timer.Elapsed += _timer_Elapsed;
				this._timer.Start();
                // Plugins load on a thread-pool task, so the window can appear before they are
                // ready.
                Task.Factory.StartNew(this.LoadPlugins);
                this._driveDetector.DeviceAdded += _driveDetector_DeviceAdded;
				this._batteryTimer.Elapsed += _batteryTimer_Elapsed;
				this._batteryTimer.Start();
				CommandBindings.Add(new CommandBinding(ApplicationCommands.Help, Help_Executed, Help_Is_Enabled));
				ErrorSync.Factory.DataReadError += Factory_DataReadError;
                this.RegisterCallbacks();
                // The reader's corrupted-data errors are routed to a dialog asking whether to skip
                // the dataset.
                Function73Reader.ReadErrorHandler = F73ErrorHandler;
			}
            catch (Exception ex)
            {
                // Any startup failure is shown in full. The window then stays in whatever state it
                // had reached.
                MessageBox.Show(ex.ToString(), Privilix.Portable.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The reader may call this from a worker thread. Dispatcher.Invoke blocks that thread
        /// until the user answers on the UI thread, then returns the answer.
        /// </summary>
        private ErrorHandlerAction F73ErrorHandler()
        {
            return this.Dispatcher.Invoke(this.SymcF73ErrorHandler);
        }

        private ErrorHandlerAction SymcF73ErrorHandler()
        {

            try
            {
                // OK maps to Continue and Cancel maps to Cancel. Any other result, or a failure to
                // show the box, yields Ask.
                var result = MessageBox.Show(Privilix.Portable.Properties.Resources.SkipCorruptedDataset, this.Title, MessageBoxButton.OKCancel, MessageBoxImage.Question);
                switch (result)
                {
                    case MessageBoxResult.OK:
                        return ErrorHandlerAction.Continue;
                    case MessageBoxResult.Cancel:
                        return ErrorHandlerAction.Cancel;
                    default:
                        return ErrorHandlerAction.Ask;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), Privilix.Portable.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                return ErrorHandlerAction.Ask;
            }
        }


        /// <summary>
        /// Any failure here is swallowed, so startup continues without these callbacks.
        /// </summary>
        private void RegisterCallbacks()
        {
            try
            {
                SerupIhm.RegisterFirCallbacks(Thread.CurrentThread.CurrentUICulture, FirFilterToolsCDM.Callback);
            }
            catch
            {
            }
            
        }

        /// <summary>
        /// The stored width is used only if it is a finite number strictly between 0 and 1000.
        /// Otherwise the XAML width stays.
        /// </summary>
        public void RestoreSettings()
        {
            try
            {
                if (!double.IsNaN(Privilix.Portable.Properties.Settings.Default.SidebarWidth) && !Double.IsInfinity(Privilix.Portable.Properties.Settings.Default.SidebarWidth)
                    && Privilix.Portable.Properties.Settings.Default.SidebarWidth > 0 && Privilix.Portable.Properties.Settings.Default.SidebarWidth < 1000)
                {
                    this.bar.Width = Privilix.Portable.Properties.Settings.Default.SidebarWidth;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same range check as RestoreSettings, plus a null check on the sidebar. The constructor
        /// calls this first, then RestoreSettings applies the same value again.
        /// </summary>
        private void GlobalSettings()
        {
            try
            {
                if (!double.IsNaN(Privilix.Portable.Properties.Settings.Default.SidebarWidth) && !Double.IsInfinity(Privilix.Portable.Properties.Settings.Default.SidebarWidth)
                    && Privilix.Portable.Properties.Settings.Default.SidebarWidth > 0 && Privilix.Portable.Properties.Settings.Default.SidebarWidth < 1000 && this.bar != null)
                {
                    this.bar.Width = Privilix.Portable.Properties.Settings.Default.SidebarWidth;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// This handler may run off the UI thread, so the label update is queued with BeginInvoke
        /// and the exception is passed in as the argument.
        /// </summary>
        private void Factory_DataReadError(object sender, ErrorSyncErrorEventArgs e)
        {
            try
            {
                this.Dispatcher.BeginInvoke(new Action<Exception>(exc =>
                {
                    this.errorLabel.Content = exc.Message;
                    this.errorLabel.Visibility = Visibility.Visible;
                }), e.Exception);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads deviceinfo.xml from the device base directory. When the file does not exist, an
        /// empty list is returned.
        /// </summary>
        internal static DeviceList InitDeviceList()
        {
            string path = Path.Combine(PortableDevice.GetBaseDir(), "deviceinfo.xml");
            DeviceList result;
            if (File.Exists(path))
            {
                result = path.FileDeserializeAs<DeviceList>();
            }
            else
            {
                result = new DeviceList();
            }
            return result;
        }

        /// <summary>
        /// When no working directory is stored, it defaults to a folder under the user's Personal
        /// folder and is saved. Then the tree-expansion state is reset and the tree reloads on a
        /// worker task while the busy indicator is on.
        /// </summary>
        private void ResetDeviceTree()
        {
            try
            {
                if (string.IsNullOrEmpty(Privilix.Portable.Properties.Settings.Default.WorkingDirectory))
                {
                    string s = "Privilix (portable)";
                    Privilix.Portable.Properties.Settings.Default.WorkingDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), s);
                    Privilix.Portable.Properties.Settings.Default.Save();
                }
                TreeExpandFactory.Reset();
                Task.Factory.StartNew(this.LoadChildrenAsync);
                this.simpleIndicator.IsBusy = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public string AppLogo
        {
            get
            {
                return "Images/applogo.png";
            }
        }

        public string AppTitle
        {
            get
            {
                return "Privilix Portable";
            }
        }

        protected override void OnPreviewTouchDown(TouchEventArgs e)
        {
            base.OnPreviewTouchDown(e);
        }

        protected override void OnPreviewTouchMove(TouchEventArgs e)
        {
            base.OnPreviewTouchMove(e);
        }

        /// <summary>
        /// Returns true only in playback mode, after the playback window has been shown and closed.
        /// Any exception falls back to normal startup by returning false.
        /// </summary>
        private bool TryStartOnline()
        {
            try
            {
                if (App.Playback)
                {
                    new OnlineDataWindow(null, null, new BlankMeasure(App.FilePath))
                    {
                        WindowStartupLocation = WindowStartupLocation.CenterScreen
                    }.ShowDialog();
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        internal void Help_Is_Enabled(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        internal void Help_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this.ShowAbout();
        }

        private void MenuItemAbout_Click(object sender, RoutedEventArgs e)
        {
            this.ShowAbout();
        }

        private void ShowAbout()
        {
            try
            {
                if (Keyboard.IsKeyDown(Key.RightCtrl) && Keyboard.IsKeyDown(Key.RightShift))
                {
                    CopyrightWindowTools.ShowCopyright(this);
                }
                else
                {
                    Window window = new AboutWindow(CustomVersionInfo.Current, null);
                    window.Owner = this;
                    window.ShowDialog();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Skips the event when an online window is open, when the last USB query was under 0.5 s
        /// ago, or when a check is already running. Otherwise every device is marked disconnected
        /// and a worker check starts, which reconnects only the device it finds on USB.
        /// </summary>
        private void _driveDetector_DeviceAdded(object sender, EventArgs e)
        {
            try
            {
                if (this.IsOnlineWindowOpened)
                {
                    return;
                }
                if ((DateTime.Now - this._lactUsbCheck).TotalSeconds < USB_CHECK_INTERVAL || this._deviceDetectorChecking)
                {
                    return;
                }
                foreach (PortableDevice t in this._devices.Items)
                {
                    t.IsConnected = false;
                }
                Task.Factory.StartNew(this.CheckConnectionAsync);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on a timer thread. Stopping the timer prevents a second poll from starting if one
        /// takes over 30 s, and finally restarts it even after an error.
        /// </summary>
        private void _batteryTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                _batteryTimer.Stop();
                this.GetAllBatteryInfo();
            }
            catch
            {
            }
            finally
            {
                _batteryTimer.Start();
            }
        }

        /// <summary>
        /// Returns the first USB-configured device whose type matches the DEVICETYPE reply. It
        /// returns null when no USB device exists, the reply is null or empty, nothing matches, or
        /// any step throws. Example: if the matcher rejects the first USB entry and accepts the
        /// second, the second is returned.
        /// </summary>
        public PortableDevice GetUsbConnectedDevice()
        {
            try
            {
                if (DRUsbNet.DRUsbDirect.DeviceExists())
                {
                    ConnectionSettings connectionSettings = new ConnectionSettings()
                    {
                        Type = ConnectionSettings.ConnectionType.USB
                    };
                    // The Modbus master is disposed on every exit path, including the return from
                    // inside the loop.
                    using (ModbusMaster m = connectionSettings.CreateModbusMaster())
                    {
                        var response = m.UserStrFunctionCode(connectionSettings.ModbusAddress, Encoding.ASCII.GetBytes("DEVICETYPE ?;"));
                        if (response == null)
                        {
                            return null;
                        }
                        // The reply bytes are decoded as ASCII and passed unchanged to the
                        // matcher.
                        string s = Encoding.ASCII.GetString(response.CustomDataArray);
                        if (!string.IsNullOrEmpty(s))
                        {
                            foreach (PortableDevice d in from i in this._devices.Items
                                                         where i.SelectedConnection.Type == ConnectionSettings.ConnectionType.USB
                                                         select i)
                            {
                                try
                                {
                                    // A matcher failure on one device is ignored, so the remaining
                                    // devices are still tried.
                                    if (SettingsManager.CanHandleDeviceType(s, d))
                                    {
                                        return d;
                                    }
                                }
                                catch { }
                            }
                        }
                    }

                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Looks in the operating system's table of active TCP connections for an Established one
        /// whose remote end is the device's host and port. Only TCPIP connections are checked;
        /// other types yield false. A host that is a name rather than an address makes
        /// IPAddress.Parse throw, which also yields false.
        /// </summary>
        public static bool IsConnectedTo(Privilix.Portable.DataModel.PortableDevice device)
        {
            try
            {
                if (device.SelectedConnection.Type == ConnectionSettings.ConnectionType.TCPIP)
                {
                    IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
                    IPEndPoint p = new IPEndPoint(IPAddress.Parse(device.SelectedConnection.Host), device.SelectedConnection.Port);
                    foreach (var item in ipGlobalProperties.GetActiveTcpConnections())
                    {
                        if (p.Equals(item.RemoteEndPoint))
                        {
                            if (item.State == TcpState.Established)
                            {
                                return true;
                            }
                        }
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Skips the whole poll when exclusive USB use is requested, an online window is open, a
        /// connection check is running, or the adapter manager reports a connection.
        /// </summary>
        private void GetAllBatteryInfo()
        {
            try
            {
                if (UsbSemaphore.IsMonopolyUsageRequested())
                {
                    return;
                }

                if (this.IsOnlineWindowOpened)
                {
                    return;
                }

                if (_deviceDetectorChecking || UsbAdapterManager.HasConnected)
                {
                    return;
                }

                // The USB link state is read once, before the loop, and is used only for the
                // device matched over USB.
                bool isConnectedUsb = ConnectionSettings.CheckUsbConnection();

                PortableDevice connected = this.GetUsbConnectedDevice();

                // Selects every USB device, plus non-USB devices that have ForceBatteryCheck set.
                foreach (PortableDevice device in from i in this._devices.Items
                                                  where i.ForceBatteryCheck && i.SelectedConnection.Type != ConnectionSettings.ConnectionType.USB
                                                  || i.SelectedConnection.Type == ConnectionSettings.ConnectionType.USB
                                                  select i)
                {
                    // Defaults to no battery support. A USB device that is not the matched one
                    // keeps this default, so its battery info is cleared.
                    DeviceComplexInfo info = new DeviceComplexInfo() { IsSupportingBaterry = false };
                    if (connected == device)
                    {
                        if (isConnectedUsb)
                        {
                            info = this.GetBatteryInfo(device);
                        }
                    }
                    else
                    {
                        if (device.ForceBatteryCheck && device.SelectedConnection.Type != ConnectionSettings.ConnectionType.USB)
                        {
                            // A forced non-USB device with an established TCP connection is
                            // skipped entirely, and its stored info is left as it is.
                            if (IsConnectedTo(device))
                            {
                                continue;
                            }
                            else
                            {
                                info = GetBatteryInfo(device);
                            }
                        }
                    }

                    var oi = device.ComplexInfo;
                    // Only changed info is posted to the UI thread, where the property is set.
                    if (!oi.IsEqual(info))
                    {
                        this.Dispatcher.BeginInvoke(new Action<PortableDevice, DeviceComplexInfo>((dev, bi) =>
                        {
                            dev.ComplexInfo = bi;

                        }), device, info);
                    }
                }
                // The matched device is set connected on the UI thread if it is not already. The
                // poll itself never marks a device disconnected.
                if (connected != null)
                {
                    if (!connected.IsConnected)
                    {
                        this.Dispatcher.BeginInvoke(new Action(() => { connected.IsConnected = true; }));
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Any failure yields the same no-battery info the poll uses as its default, so one failing
        /// device does not end the poll's loop.
        /// </summary>
        private DeviceComplexInfo GetBatteryInfo(PortableDevice device)
        {
            try
            {
                return DeviceInfoManager.GetBatteryInfo(device);
            }
            catch
            {
                return new DeviceComplexInfo() { IsSupportingBaterry = false };
            }
        }

        /// <summary>
        /// Worker task started by the drive handler. Under _usbCheckLock it rechecks the throttle,
        /// stamps the time, waits, and identifies the USB device. It then posts the device's
        /// battery info and connected state to the UI, and runs the route and clock checks when no
        /// series processor exists.
        /// </summary>
        private void CheckConnectionAsync()
        {
            if (UsbSemaphore.IsMonopolyUsageRequested())
            {
                return;
            }
            lock (_usbCheckLock)
            {
                try
                {
                    // Set inside the lock and cleared in finally on every path, including the
                    // early return, so the battery poll and the drive handler resume.
                    this._deviceDetectorChecking = true;
                    if ((DateTime.Now - this._lactUsbCheck).TotalSeconds < USB_CHECK_INTERVAL || DRUsbNet.Standard.UsbAdapterManager.HasConnected)
                    {
                        return;
                    }
                    this._lactUsbCheck = DateTime.Now;
                    // The query starts 500 ms after the stamp. An arrival event inside that window
                    // is dropped by the 0.5 s check in the drive handler.
                    Thread.Sleep(500);
                    PortableDevice connected = this.GetUsbConnectedDevice();

                    if (connected != null)
                    {
                        DeviceComplexInfo info = GetBatteryInfo(connected);
                        this.Dispatcher.BeginInvoke(new Action<PortableDevice, DeviceComplexInfo>((PortableDevice dev, DeviceComplexInfo batteryInfo) =>
                        {
                            try
                            {
                                dev.ComplexInfo = batteryInfo;
                                dev.IsConnected = true;
                                // A device is selected automatically only when nothing in the tree
                                // is selected yet.
                                if (this.deviceTree.SelectedItem == null)
                                {
                                    dev.IsSelected = true;
                                }
                            }
                            catch
                            {
                            }
                        }), connected, info);
                        // The route and clock checks run on this worker thread. Any dialogs they
                        // show are queued to the UI thread.
                        if (this._seriesProc == null)
                        {
                            CheckTimeAndRoutes(connected);
                        }
                    }
                }
                catch
                {
                }
                finally
                {
                    this._deviceDetectorChecking = false;
                }
            }
        }

        /// <summary>
        /// The route check runs first and has its own 10-minute limit. The clock check is skipped
        /// if it ran under 10 minutes ago, if the connection uses UTC, if no device time is
        /// returned, or if the gap is under 5 minutes. Example: device time 12:00 and PC time 12:07
        /// give a 7-minute gap, which opens the time window.
        /// </summary>
        private void CheckTimeAndRoutes(PortableDevice device)
        {
            try
            {
                CheckRoutes(device);
                if ((DateTime.Now - device.LastTimeCheck).TotalMinutes < 10)
                {
                    return;
                }
                if(device.SelectedConnection.Date.Utc)
                {
                    return;
                }
                DateTime? timeChecked = SettingsManager.GetTimeChecked(device);

                if (!timeChecked.HasValue)
                {
                    return;
                }

                if (Math.Abs((DateTime.Now - timeChecked.Value).TotalMinutes) < 5)
                {
                    return;
                }

                // The modal dialog is queued, and LastTimeCheck is stamped right after queuing
                // without waiting for it. A check within the next 10 minutes therefore queues no
                // second dialog.
                this.Dispatcher.BeginInvoke(new Action<DateTime?, PortableDevice>((t, d) =>
                {
                    try
                    {
                        if (this._timeWindow != null)
                        {
                            this._timeWindow.Close();
                            this._timeWindow = null;
                        }
                        this._timeWindow = new TimeWindow(d, t.Value) 
                        { 
                            Owner = this
                        };
                        this._timeWindow.ShowDialog();
                    }
                    catch
                    {
                    }
                    finally
                    {
                        this._timeWindow = null;
                    }

                }), timeChecked, device);
                device.LastTimeCheck = DateTime.Now;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Asks the plugin for the device type, if it implements IRouteSettings, which FOLDERTYPE 1
        /// folders with a ROUTE attribute somewhere below need route updates. A non-empty answer
        /// shows a notice on the UI thread. The timestamp is set after the query, so a plugin
        /// exception leaves it unchanged and the next call retries.
        /// </summary>
        private void CheckRoutes(PortableDevice device)
        {
            try
            {
                if ((DateTime.Now - device.LastRouteTimeCheck).TotalMinutes < 10)
                {
                    return;
                }
                IRouteSettings f = DeviceBrowserManager.GetPlugin(device.Type) as IRouteSettings;
                if (f == null)
                {
                    return;
                }
                var lf = f.HaveToUpdateRoutes(from d in device.GetAllFolders()
                                              where d.GetAttribute("FOLDERTYPE") == "1" && d.HasAttributeDown("ROUTE")
                                             select d);

                device.LastRouteTimeCheck = DateTime.Now;
                if (lf != null && lf.Any())
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        MessageBox.Show(Privilix.Portable.Properties.Resources.SyncRoutesQuestion, this.Title, MessageBoxButton.OK, MessageBoxImage.Question);
                    }));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// PresentationSource exists only once the window handle has been created. That is why the
        /// message hook is added here rather than in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
			((HwndSource)PresentationSource.FromVisual(this)).AddHook(this._driveDetector.WndProc);
		}

        /// <summary>
        /// Walks visual parents up to the nearest TreeViewItem. Returns null if none is found, or
        /// if GetParent throws because it was given a non-visual element.
        /// </summary>
        private static TreeViewItem VisualUpwardSearch(DependencyObject source)
        {
            try
            {
                while (source != null && !(source is TreeViewItem))
                {
                    source = VisualTreeHelper.GetParent(source);
                }
                return source as TreeViewItem;
            }
            catch
            {
                return null;
            }
        }

        private DeviceFolder _joinFolder0 = null;
        private DeviceFolder _joinFolder1 = null;

        #region Media Languages
		/// <summary>
		/// Builds one checkable item per language, labelled with its native name and tagged with
		/// its code. The current language is coloured dark blue but not checked. Only zh, zh-Hant,
		/// ru and en get a flag; other languages get an empty image.
		/// </summary>
		private void InitLanguageMenu()
		{
			try
			{
				foreach (string language in MainWindow.languages)
				{
					CultureInfo culture = new CultureInfo(language);
					MenuItem item = new MenuItem
					{
						Header = culture.NativeName,
						Tag = language,
						IsCheckable = true
					};
					if (language == Settings.Default.DefaultLanguage)
					{
						item.Foreground = Brushes.DarkBlue;
					}

                    Image img = new Image();
                    ImageSourceConverter isc = new ImageSourceConverter();
                    switch (language)
                    {
                        case "zh":
                        case "zh-Hant":
                            img.Source = isc.ConvertFromString("pack://application:,,,/Images/zh_flg.png") as ImageSource;
                            break;
                        case "ru":
                            img.Source = isc.ConvertFromString("pack://application:,,,/Images/ru_flg.png") as ImageSource;
                            break;
                        case "en":
                            img.Source = isc.ConvertFromString("pack://application:,,,/Images/en_flg.png") as ImageSource;
                            break;
                        default:
                            break;
                    }
                    item.Icon = img;
					item.Checked += languageMenuItem_Checked;
					this.languageMenu.Items.Add(item);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Unchecks the other language items, saves the chosen code as the default and restarts the
		/// app. The new culture then takes effect at startup through SetCulture.
		/// </summary>
		private void languageMenuItem_Checked(object sender, RoutedEventArgs e)
		{
			try
			{
				MenuItem item = sender as MenuItem;
				if (item != null)
				{
					foreach (MenuItem menuItem in from m in this.languageMenu.Items.OfType<MenuItem>()
					where m != item
					select m)
					{
						menuItem.IsChecked = false;
					}
					Settings.Default.DefaultLanguage = item.Tag as string;
					Settings.Default.Save();
					this.RestartApp();
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Launches a new process from the application's assembly path, then shuts this one down.
		/// </summary>
		private void RestartApp()
		{
			Process.Start(Application.ResourceAssembly.Location);
			Application.Current.Shutdown();
		}

		/// <summary>
		/// A named culture is applied to the resource classes, the current thread, the defaults for
		/// new threads and the settings managers. An unknown name throws, and the message is shown.
		/// An empty setting keeps the system UI culture and spreads it the same way. The Language
		/// metadata override makes XAML elements format with that culture.
		/// </summary>
		private void SetCulture(string culture)
		{
			try
			{
				if (!string.IsNullOrEmpty(culture))
				{
					PdSettingsManager.Culture = new CultureInfo(culture);
					Privilix.Portable.Properties.Resources.Culture = new CultureInfo(culture);
					JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Culture = new CultureInfo(culture);
					 Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
					Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
					CultureInfo.DefaultThreadCurrentCulture = Thread.CurrentThread.CurrentCulture;
					CultureInfo.DefaultThreadCurrentUICulture = Thread.CurrentThread.CurrentCulture;
					FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));
				}
				else
				{
					PdSettingsManager.Culture = Thread.CurrentThread.CurrentUICulture;
					Thread.CurrentThread.CurrentCulture = PdSettingsManager.Culture;
					Thread.CurrentThread.CurrentUICulture = PdSettingsManager.Culture;
					CultureInfo.DefaultThreadCurrentCulture = Thread.CurrentThread.CurrentCulture;
					CultureInfo.DefaultThreadCurrentUICulture = Thread.CurrentThread.CurrentCulture;
					FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));
				}
				SettingsManager.Culture = Thread.CurrentThread.CurrentUICulture;
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		#endregion
		/// <summary>
		/// Copies every file into the destination, creating it if needed, and recurses into
		/// subfolders only when copySubDirs is true. CopyTo does not overwrite, so an existing file
		/// with the same name throws and stops the copy part way through.
		/// </summary>
		private static void CopyDirectory(string sourceDirName, string destDirName, bool copySubDirs)
		{
			DirectoryInfo dirInfo = new DirectoryInfo(sourceDirName);
			DirectoryInfo[] subItems = dirInfo.GetDirectories();

			if (!dirInfo.Exists)
			{
				throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);
			}

			if (!Directory.Exists(destDirName))
			{
				Directory.CreateDirectory(destDirName);
			}

			FileInfo[] files = dirInfo.GetFiles();
			foreach (FileInfo file in files)
			{
				string temppath = Path.Combine(destDirName, file.Name);
				file.CopyTo(temppath, false);
			}

			if (copySubDirs)
			{
				foreach (DirectoryInfo subDir in subItems)
				{
					string temppath = Path.Combine(destDirName, subDir.Name);
					CopyDirectory(subDir.FullName, temppath, copySubDirs);
				}
			}
		}

		/// <summary>
		/// Moves a tree without recursion, using an explicit stack of source and target pairs. Each
		/// subfolder is pushed with its mirrored target path. Example: A\x.txt and A\B\y.txt moved
		/// to T end up as T\x.txt and T\B\y.txt.
		/// </summary>
		public static void MoveDirectory(string source, string target)
		{
			Stack<Folders> stack = new Stack<Folders>();
			stack.Push(new Folders(source, target));

			while (stack.Count > 0)
			{
				Folders folders = stack.Pop();
				Directory.CreateDirectory(folders.Target);
				foreach (string file in Directory.EnumerateFiles(folders.Source, "*.*"))
				{
					string targetFile = Path.Combine(folders.Target, Path.GetFileName(file));
					// An existing target file is deleted first, because File.Move does not
					// overwrite. The moved file therefore replaces it.
					if (File.Exists(targetFile))
					{
						File.Delete(targetFile);
					}
					File.Move(file, targetFile);
				}

				foreach (string folder in Directory.EnumerateDirectories(folders.Source))
				{
					stack.Push(new Folders(folder, Path.Combine(folders.Target, Path.GetFileName(folder))));
				}
			}

			// By this point every file has been moved, so this recursive delete removes the
			// now-empty source folders.
			Directory.Delete(source, true);
		}
	}
}
