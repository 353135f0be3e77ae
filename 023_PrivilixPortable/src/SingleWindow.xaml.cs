/*
 * Runs one device measurement in a dialog. On load, a background thread opens a Modbus master and
 * reads the device time. It then starts the measurement, through the plugin's starter if it has
 * one or else by sending a text command, and polls about once a second until the device reports
 * completion, the run is interrupted or three hours pass. Progress from the plugin reaches the
 * progress bar on the UI thread through SyncProgress. Abort is the shared exit path, and changing
 * Quick stops and restarts the whole sequence. The constructor takes the USB monopoly claim and
 * OnClosing releases it.
 */
using JalvaRel.IO;
using Privilix.Portable.DataModel;
using Modbus.Device;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace Privilix.Portable
{
    public partial class SingleWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        #region Constants

        /// <summary>
        /// These text commands are sent as ASCII bytes through UserStrFunctionCode; BUSY_RESPONSE
        /// is matched as a substring of the upper-cased reply to BUSY_REQUEST.
        /// </summary>
        private const string SINGLE_REQUEST = "SINGLE;";
        private const string BUSY_REQUEST = "BUSY ?;";
        private const string BUSY_RESPONSE = "BUSY 0";

        #endregion Constants

        #region Fields

        /// <summary>
        /// Worker running Process; StartThread replaces it and DropThread clears it.
        /// </summary>
        private Thread _readThread;
        /// <summary>
        /// Serializes RestartAllAsync, so two quick toggles of Quick cannot interleave one
        /// restart's stop with another's start.
        /// </summary>
        private readonly object _restartLock = new object();
        private readonly IDeviceConnection _device;
        /// <summary>
        /// Stays null when no plugin matches the device type; then completion comes only from the
        /// busy query and no device abort is ever sent.
        /// </summary>
        private readonly IDeviceSingleProgress _singleProcessor;
        /// <summary>
        /// Cleared while a restart runs so that Abort returns at once instead of closing the
        /// window; it is set back in RestartAllAsync's finally.
        /// </summary>
        private bool _abortAllowed = true;
        /// <summary>
        /// Captured on the UI thread because Process runs on a new thread, which needs both
        /// cultures set explicitly.
        /// </summary>
        private readonly System.Globalization.CultureInfo _culture;
        private double _progressValue;

        #endregion Fields

        #region Constructors

        public SingleWindow(IDeviceConnection device)
        {
            // Claimed before anything else; OnClosing releases it.
            UsbSemaphore.RequestMonopolyUsage();
            this.ReadTime = DateTime.MinValue;
            _device = device;
            this.InitializeComponent();

            _culture = System.Threading.Thread.CurrentThread.CurrentUICulture;

            // The cast assumes the connection also implements IDeviceType; if it does not, the
            // constructor throws.
            IDeviceMeasureBrowser plugin = DeviceBrowserManager.GetPlugin(((IDeviceType)device).DeviceType);
            if (plugin != null)
            {
                _singleProcessor = plugin.GetSingleProgressHandler();
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            UsbSemaphore.StopMonopolyUsage();
            base.OnClosing(e);
        }

        #endregion Constructors

        #region Properties

        public bool Quick
        {
            get => Privilix.Portable.Properties.Settings.Default.QuickMeasurement;
            set
            {
                try
                {
                    // An unchanged value returns early, so setting the same value again does not
                    // restart the measurement.
                    if (Privilix.Portable.Properties.Settings.Default.QuickMeasurement == value)
                    {
                        return;
                    }
                    Privilix.Portable.Properties.Settings.Default.QuickMeasurement = value;

                    Privilix.Portable.Properties.Settings.Default.Save();

                    // reread
                    this._abortAllowed = false;
                    // Abort is blocked first, and IsInterrupted makes the polling loop break at
                    // its next check; the restart runs on a task because it waits on the thread
                    // and the device.
                    this.IsInterrupted = true;
                    System.Threading.Tasks.Task.Factory.StartNew(new Action(RestartAllAsync));

                    // The bar stays indeterminate until SyncProgress posts the next nonzero
                    // progress.
                    this.percentBlock.Visibility = Visibility.Hidden;
                    this.progressBar.IsIndeterminate = true;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Resets the time, stops the worker, shows the restarting banner, stops the device, clears
        /// the flags and starts a fresh worker, which reads the time again and starts with the
        /// current Quick setting.
        /// </summary>
        private void RestartAllAsync()
        {
            lock (_restartLock)
            {
                try
                {
                    this._abortAllowed = false;

                    // stop & start
                    ReadTime = DateTime.MinValue;
                    this.IsInterrupted = true;
                    // kill thread
                    this.DropThread();

                    // Invoke is synchronous, so the banner is visible before the device abort
                    // begins; SyncProgress hides it on the next update.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        this.restartingBlock.Visibility = Visibility.Visible;
                        this.progressBar.IsIndeterminate = true;
                        this.percentBlock.Visibility = Visibility.Hidden;
                    }));

                    // stop device
                    this.AbortdeviceAsync();

                    // The flags are cleared only after the device abort, so the new worker does
                    // not inherit the old interrupt.
                    this.IsInterrupted = false;
                    this.IsDone = false;

                    this._abortAllowed = true;

                    // start again
                    StartThread();
                }
                catch
                {
                }
                finally
                {
                    // Abort works again even if the restart threw partway through.
                    this._abortAllowed = true;
                }
            }
        }

        /// <summary>
        /// Only persists the settings; it does not restart the measurement itself.
        /// </summary>
        private void quickMeasurement_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                Privilix.Portable.Properties.Settings.Default.Save();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Device time read at the start of each run; it is MinValue until read and is reset on
        /// every restart.
        /// </summary>
        public DateTime ReadTime { get; set; }

        #endregion Properties

        #region EventHandlers

        private void abort_Click(object sender, RoutedEventArgs e)
        {
            Abort(true);
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Abort(true);
            }
        }

        /// <summary>
        /// The UI calls this with true, which stops the worker and, when a plugin exists, sends a
        /// device abort; the worker calls it with false, so it never drops its own thread and no
        /// device abort is sent.
        /// </summary>
        public void Abort(bool abortThread)
        {
            try
            {
                if (!_abortAllowed)
                {
                    return;
                }

                // A finished run only closes the window; it is not marked interrupted and its
                // thread is not dropped.
                if (!this.IsDone)
                {
                    this.IsInterrupted = true;
                    if (abortThread)
                    {
                        this.DropThread();
                    }
                }
                // Close is marshalled because callers include the worker thread; closing runs
                // OnClosing, which releases the USB claim.
                Dispatcher.Invoke(new Action(() =>
                {
                    this.Close();
                }));
                if (abortThread)
                {
                    if (_singleProcessor != null)
                    {
                        // The device abort runs on a task after the close request, so the window
                        // does not wait for the device.
                        System.Threading.Tasks.Task.Factory.StartNew(new Action(AbortdeviceAsync));
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sends the plugin's abort to the device after a 200 ms pause; it returns at once when
        /// there is no plugin, and errors are caught here.
        /// </summary>
        private void AbortdeviceAsync()
        {
            try
            {
                if (_singleProcessor == null)
                {
                    return;
                }

                System.Threading.Thread.Sleep(200);
                _singleProcessor.Abort(_device);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Does nothing when no worker is running; otherwise it aborts the worker and forgets it,
        /// so StartThread can create a new one.
        /// </summary>
        private void DropThread()
        {
            try
            {
                if (_readThread != null)
                {
                    _readThread.Abort();
                    _readThread = null;
                }
            }
            catch
            {
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.StartThread();
        }

        /// <summary>
        /// A background thread does not keep the process alive once the windows are gone.
        /// </summary>
        private void StartThread()
        {
            _readThread = new Thread(this.Process);
            _readThread.IsBackground = true;
            _readThread.Start();
        }

        /// <summary>
        /// Upper bound for polling; once it passes, Process throws and its outer catch calls
        /// Abort(false).
        /// </summary>
        private static readonly TimeSpan MAX_SINGLE_TIME = TimeSpan.FromHours(3);

        public bool IsDone { get; set; }

        public bool IsInterrupted { get; set; }

        private void Process()
        {
            try
            {
                Thread.CurrentThread.CurrentUICulture = this._culture;
                Thread.CurrentThread.CurrentCulture = this._culture;


                var connection = _device.ValdConnection;

                // An unsupported device gets a warning and the window closes without a device
                // abort.
                if (!SettingsManager.CanHandleDeviceType(_device))
                {
                    Dispatcher.Invoke(new Action(() => System.Windows.MessageBox.Show(Privilix.Portable.Properties.Resources.WrongDevice, Title, MessageBoxButton.OK, MessageBoxImage.Warning)));
                    this.Abort(false);
                    return;
                }

                // If the plugin's handler cannot start measurements, the SINGLE text command is
                // sent instead.
                IDeviceSingleStarter singleStarter = _singleProcessor as IDeviceSingleStarter;

                using (var master = connection.CreateModbusMaster())
                {
                    try
                    {
                        this.ReadTime = SettingsManager.GetTime(master, _device);
                        if (singleStarter == null)
                        {
                            master.UserStrFunctionCode(connection.ModbusAddress, System.Text.Encoding.ASCII.GetBytes(SINGLE_REQUEST));
                        }
                        else
                        {
                            // The Quick checkbox appears only when SingleNoMemory is supported,
                            // and quick mode is used only when it is both supported and enabled;
                            // for example, enabled but unsupported gives Single.
                            bool isSupported = singleStarter.IsSupported(_device, master, StartSingleMode.SingleNoMemory);
                            if (isSupported)
                            {
                                Dispatcher.Invoke(new Action(() => this.quickMeasurement.Visibility = Visibility.Visible));
                            }
                            singleStarter.Single(_device, master, isSupported && Privilix.Portable.Properties.Settings.Default.QuickMeasurement ? StartSingleMode.SingleNoMemory : StartSingleMode.Single);
                        }
                    }
                    catch (Exception error)
                    {
                        // BeginInvoke shows the error without blocking the worker, and
                        // Abort(false) then closes the window.
                        this.Dispatcher.BeginInvoke(new Action<Exception>((Exception e) => System.Windows.MessageBox.Show(error.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error)), error);
                        this.Abort(false);
                        return;
                    }
                }

                var start = DateTime.Now;
                while (DateTime.Now - start < MAX_SINGLE_TIME)
                {
                    try
                    {
                        if (this.IsInterrupted)
                        {
                            break;
                        }

                        // The USB claim is requested again on every poll.
                        UsbSemaphore.RequestMonopolyUsage();

                        // One-second poll interval.
                        System.Threading.Thread.Sleep(1000);

                        MeasureProgressInfo progress = null;
                        using (var master = connection.CreateModbusMaster())
                        {
                            bool done = false;
                            if (_singleProcessor != null)
                            {
                                progress = _singleProcessor.GetProgressInfo(_device, master);
                                // The plugin's IsDone counts only while its progress is enabled.
                                if (progress.IsEnabled)
                                {
                                    done = progress.IsDone;
                                }
                                // Zero progress is not posted, so the bar stays indeterminate
                                // until the first nonzero value arrives.
                                if (progress.Progress != 0.0)
                                {
                                    this.Dispatcher.BeginInvoke(new Action<MeasureProgressInfo, bool>(SyncProgress), progress, true);
                                }
                            }
                            else
                            {
                                done = GetDoneByBusyRequest(connection, master);
                            }

                            // When the plugin reports a result but progress is disabled, the bar
                            // is reset and the busy query decides completion.
                            if (progress != null && progress.HasResult && !progress.IsEnabled)
                            {
                                this.Dispatcher.BeginInvoke(new Action<MeasureProgressInfo, bool>(SyncProgress), progress, false);
                                done = GetDoneByBusyRequest(connection, master);
                            }

                            if (done)
                            {
                                // Completion is confirmed with the busy query; while the device
                                // still reports busy, the loop goes on to the next poll.
                                if (!GetDoneByBusyRequest(connection, master))
                                {
                                    continue;
                                }

                                // Device errors are shown from the worker thread; answering No
                                // closes without further steps, and Yes continues as a normal
                                // finish.
                                var errors = DeviceErrorManager.GetErrorMessage(master, connection.ModbusAddress, ((IDeviceType)this._device).DeviceType);
                                if (errors.Any())
                                {
                                    if (System.Windows.MessageBox.Show(string.Join(Environment.NewLine, errors) + Environment.NewLine + " " + Privilix.Portable.Properties.Resources.SaveDataQuestion, Privilix.Portable.Properties.Resources.Error, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                                    {
                                        Dispatcher.Invoke(new Action(() => Close()));
                                        return;
                                    }
                                }

                                Thread.Sleep(1500);

                                // With IsDone set, the Abort below only closes the window.
                                IsDone = true;

                                this.Abort(false);
                                return;
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                // Reached after a timeout or an interrupt break; the catch below turns it into
                // Abort(false), which returns at once during a restart.
                throw new Exception("Can not read data!");
            }
            catch
            {
                this.Abort(false);
            }
        }

        /// <summary>
        /// For example, the reply "busy 0" upper-cases to contain "BUSY 0" and returns true, while
        /// "BUSY 1" returns false.
        /// </summary>
        private static bool GetDoneByBusyRequest(ConnectionSettings connection, ModbusMaster master)
        {
            var ans = master.UserStrFunctionCode(connection.ModbusAddress, System.Text.Encoding.ASCII.GetBytes(BUSY_REQUEST));
            var str = System.Text.Encoding.ASCII.GetString(ans.CustomDataArray.ToArray()).ToUpperInvariant();
            return str.Contains(BUSY_RESPONSE);
        }

        #region INotifyPropertyChanged Members

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion INotifyPropertyChanged Members

        /// <summary>
        /// Raises PropertyChanged so bindings to the progress value update.
        /// </summary>
        public double ProgressValue
        {
            get => this._progressValue;
            set
            {
                this._progressValue = value;
                this.OnPropertyChanged("ProgressValue");
            }
        }

        /// <summary>
        /// Runs on the UI thread; when enabled is true and progress is enabled, it shows a
        /// determinate bar with percentage; other enabled calls make the bar indeterminate, and
        /// false hides the percentage.
        /// </summary>
        private void SyncProgress(MeasureProgressInfo progress, bool enabled)
        {
            try
            {
                if (enabled)
                {
                    if (progress != null && progress.IsEnabled)
                    {
                        if (this.progressBar.IsIndeterminate)
                        {
                            this.progressBar.IsIndeterminate = false;
                        }
                        this.ProgressValue = progress.Progress;
                        if (this.percentBlock.Visibility != Visibility.Visible)
                        {
                            this.percentBlock.Visibility = Visibility.Visible;
                        }
                    }
                    else
                    {
                        if (!this.progressBar.IsIndeterminate)
                        {
                            this.progressBar.IsIndeterminate = true;
                        }
                    }
                }
                else
                {
                    this.progressBar.IsIndeterminate = true;
                    this.percentBlock.Visibility = Visibility.Hidden;
                }

                // Any progress update hides the restarting banner.
                if (this.restartingBlock.Visibility != Visibility.Collapsed)
                {
                    this.restartingBlock.Visibility = Visibility.Hidden;
                }
            }
            catch
            {
            }
        }
    }

    #endregion EventHandlers
}
