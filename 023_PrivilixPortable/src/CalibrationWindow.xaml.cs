/*
 * Shows calibration controls for each channel of a connected device and lets the user upload one
 * channel's calibration or capture a base trace. Device calibration events are passed to the UI
 * thread. There, controls are rebuilt only when the channel count changes, and then filled by
 * channel number. Device work (starting acquisition, base capture, uploads, disposal) runs on
 * thread-pool tasks, and _lock serializes it. The upload and base-trace flows, like window load,
 * end in ConnectAsync, which restarts acquisition and clears the busy indicator. The shared pulse
 * count and Ncls values live in _info, are bound into every control, and are loaded from and saved
 * to application settings.
 */
using JalvaRel.Data.RFM;
using JalvaRel.IO;
using Privilix.Portable.Calibration;
using Privilix.Portable.DataModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Privilix.Portable.Properties;
using netExtensionLib.Collections;
using System.Threading.Tasks;
using System.Threading;

namespace Privilix.Portable
{
    /// <summary>
    /// Interaction logic for CalibrationWindow.xaml
    /// </summary>
    public partial class CalibrationWindow : Window
    {
        /// <summary>
        /// Dispose sets both fields to null; after that, ConnectAsync skips starting the module.
        /// </summary>
        private IDeviceConnection _connection;
        private IDevicePDCalibration _module;
        /// <summary>
        /// Serializes the calls into _module made by StartBaseRfm, UploadAsync, ConnectAsync and
        /// Dispose, so they cannot overlap on different threads.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Mirrors the children of rootGroup. CreateControls keeps the two in step and compares
        /// this count to decide whether to rebuild.
        /// </summary>
        private readonly List<CalibrationControl> _controls = new List<CalibrationControl>();
        /// <summary>
        /// A single instance is bound to the parameter panel and to PulseCount and Ncls on every
        /// control, so editing it changes all channels at once.
        /// </summary>
        private readonly CalibrationGeneratorInfo _info = new CalibrationGeneratorInfo();

        public CalibrationWindow(IDeviceConnection connection, IDevicePDCalibration module)
        {
            InitializeComponent();
            _connection = connection;
            _module = module;
            _module.DeviceCalibrationRecieved += _module_DeviceCalibrationRecieved;
            _info.Ncls = Settings.Default.CalibrNC;
            _info.PulseCount = Settings.Default.CalibrPulses;
            parameters.DataContext = _info;
            // Builds the grid from default calibration info so channels are visible before the
            // device reports anything.
            var arg = new DeviceCalibrationRecievedEventArgs(DevicePDCalibrationInfo.Default(6));
            CreateControls(arg);
            UpdateValues(arg);
        }

        #region Device data recieved

        void _module_DeviceCalibrationRecieved(object sender, DeviceCalibrationRecievedEventArgs e)
        {
            // The event can be raised off the UI thread. BeginInvoke queues Sync on the dispatcher
            // without blocking the sender.
            Dispatcher.BeginInvoke(new Action<DeviceCalibrationRecievedEventArgs>(Sync), e);
        }

        private void Sync(DeviceCalibrationRecievedEventArgs e)
        {
            // Failures while applying device data are swallowed, so a bad update leaves the
            // previous display in place.
            try
            {
                CreateControls(e);
                UpdateValues(e);
            }
            catch
            {
            }
        }

        private void UpdateValues(DeviceCalibrationRecievedEventArgs e)
        {
            // Inner join on Channel: an item with no control of the same channel is ignored. A
            // control receives the Value of every matching item in order, so the last one wins.
            foreach (var u in e.Info.Items.Join(_controls, a => a.Channel, b => b.Channel, (a, b) => new { V = a, C = b }))
            {
                u.C.Value = u.V;
            }
        }

        private void CreateControls(DeviceCalibrationRecievedEventArgs e)
        {
            // Rebuilding only when the count differs keeps the existing controls when new values
            // arrive for the same number of channels. A change of channel numbers at the same
            // count does not rebuild.
            if (_controls.Count != e.Info.Items.Count)
            {
                // Handlers are detached before the old controls are dropped, so those controls can
                // no longer start uploads or base captures.
                foreach (var control in _controls)
                {
                    control.UploadNeeded -= control_UploadNeeded;
                    control.BaseNeeded -= control_BaseNeeded;
                }
                rootGroup.Children.Clear();
                _controls.Clear();
                foreach (DevicePDCalibration item in e.Info.Items)
                {
                    // The title shows Channel + 1, so channel 0 is titled with the number 1, while
                    // Channel keeps the device value used for joining and ordering.
                    CalibrationControl control = new CalibrationControl()
                    { Title = string.Format("{0} {1}", Properties.Resources.Channel, item.Channel + 1), Channel = item.Channel };
                    control.UploadNeeded += control_UploadNeeded;
                    control.BaseNeeded += control_BaseNeeded;
                    control.SetBinding(CalibrationControl.PulseCountProperty, new System.Windows.Data.Binding("PulseCount") { Source = _info });
                    control.SetBinding(CalibrationControl.NclsProperty, new System.Windows.Data.Binding("Ncls") { Source = _info });
                    rootGroup.Children.Add(control);
                    _controls.Add(control);
                }
                // Grid rows and columns are recomputed only after all controls exist.
                SetControlGridPosition();
            }
        }

        #endregion

        private void control_BaseNeeded(object sender, EventArgs e)
        {
            try
            {
                var control = sender as CalibrationControl;
                if (control == null)
                {
                    return;
                }
                // StartBaseRfm's finally block clears this through a dispatcher callback.
                simpleIndicator.IsBusy = true;
                // RfmSettings carries the channel and selected length to the worker task as its
                // state object.
                Task.Factory.StartNew(StartBaseRfm, new RfmSettings() { Channel = (int)control.Channel, Lenght = control.SelectedLenght });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void StartBaseRfm(object state)
        {
            // Holding the lock for the whole capture keeps uploads and restarts waiting until
            // BaseRfm returns.
            lock (_lock)
            {
                try
                {
                    var settings = state as RfmSettings;
                    var result = _module.BaseRfm(settings, _connection);
                    // Pulses are read through the plugin for the device type. If there is no
                    // plugin, no measurement or no pulse data, the flow falls through to
                    // restarting acquisition directly.
                    IDeviceMeasureBrowser manager = DeviceBrowserManager.GetPlugin(_connection.DeviceType);
                    if (manager != null && result.Measurement != null)
                    {
                        var pulses = manager.GetData<JalvaRel.Data.IPdDevice<JalvaRel.Data.IComplexPulse>>(result.Measurement);
                        if (pulses != null)
                        {
                            // On success, SyncBaseRfm is queued on the UI thread and this method
                            // returns without restarting; SyncBaseRfm restarts acquisition once
                            // the user is done.
                            Dispatcher.BeginInvoke(new Action<JalvaRel.Data.IPdDevice<JalvaRel.Data.IComplexPulse>, DeviceMeasurement, int>(SyncBaseRfm), pulses, result.Measurement, settings.Channel);
                            return;
                        }
                    }
                    _module.Start(_connection, null);
                }
                catch (Exception ex)
                {
                    Dispatcher.BeginInvoke(new Action<Exception>(e =>
                    {
                        MessageBox.Show(e.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                    }), ex);
                }
                finally
                {
                    // Runs on every path, including the early return, so the indicator clears
                    // while SyncBaseRfm's dialogs may still be open.
                    Dispatcher.BeginInvoke(new Action(() => { simpleIndicator.IsBusy = false; }));
                }
            }
        }

        /// <summary>
        /// NameValueWindow receives this window and these property names as strings, so renaming
        /// PName, PCl or PSf breaks the dialogs in SyncBaseRfm.
        /// </summary>
        public string PName { get; set; }

        public double PSf { get; set; }

        public double PCl { get; set; }

        /// <summary>
        /// Resolves where a base trace is stored. A DeviceFolder connection is used as is. For a
        /// PortableDevice, it uses the child whose name matches DefaultAllDataFolder ignoring case;
        /// if none exists, it creates one, adds it and re-sorts the children. Any other connection
        /// yields null, and nothing is saved.
        /// </summary>
        private static DeviceFolder GetFolder(IDeviceConnection sender)
        {
            var fold = sender as DeviceFolder;
            if (fold != null)
            {
                return fold;
            }
            var pd = sender as PortableDevice;
            if (pd == null)
            {
                return null;
            }
            fold = pd.Children.FirstOrDefault(a => a.Name.ToLowerInvariant() == Properties.Resources.DefaultAllDataFolder.ToLowerInvariant());
            if (fold != null)
            {
                return fold;
            }
            fold = new DeviceFolder(pd, null);
            fold.Name = Properties.Resources.DefaultAllDataFolder;
            fold.CreateSelf();
            pd.Children.Add(fold);
            pd.Children.SortCollection();
            return fold;
        }

        private void SyncBaseRfm(JalvaRel.Data.IPdDevice<JalvaRel.Data.IComplexPulse> pulses, DeviceMeasurement measurement, int channel)
        {
            try
            {
                // Both values are reset to fixed defaults on every capture, so earlier entries are
                // not carried over.
                PSf = 1.89;
                PCl = 500;
                Window win = new JalvaRel.CommonControlos.NameValueWindow(this, "PName", "PCl", null, true) { Title = JalvaRel.Server.Diagnostic.Tools.Properties.Resources.CableLenght };
                win.Owner = this;
                // Cancelling either dialog ends the flow without saving; the finally block still
                // restarts acquisition.
                if (!win.ShowDialog().GetValueOrDefault())
                {
                    return;
                }

                win = new JalvaRel.CommonControlos.NameValueWindow(this, "PName", "PSf", new JalvaRel.Server.Diagnostic.Charts.VOPConverter(), true) { Title = JalvaRel.Server.Diagnostic.Tools.Properties.Resources.CableFactor };
                win.Owner = this;
                if (!win.ShowDialog().GetValueOrDefault())
                {
                    return;
                }
                var w = new BaseRfmWindow(pulses, PCl, PSf) { Owner = this };
                w.ShowDialog();
                // The question is asked after BaseRfmWindow closes, and the window's BaseRfm is
                // read only on Yes.
                if (MessageBox.Show(Properties.Resources.SaveBaseRFMQuestion, Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                {
                    return;
                }

                var data = w.BaseRfm;
                if (data == null)
                {
                    return;
                }
                data.Channel = channel;
                var depot = GetFolder(_connection);
                if (depot == null || data == null)
                {
                    return;
                }
                // The captured data is appended as an extra block of type 0x7D01 to the same
                // measurement.
                measurement.Blocks.Add(new DeviceMeasurement.Block() { IsArchived = false, Data = data.ToByteArray(), Type = 0x7D01 });

                // BASERFM holds the measurement times that have a base trace. The new time is
                // appended to any stored list before the attribute is rewritten, so one stored
                // time plus this measurement gives a list of two.
                var list = new List<DateTime>();
                var attr = depot.GetAttribute("BASERFM");
                if (!string.IsNullOrEmpty(attr))
                {

                    list.AddRange(BaseRfmData.ConvertToTime(attr));
                }
                list.Add(measurement.Time);
                depot.AddAttribute("BASERFM", BaseRfmData.ConvertToString(list));
                depot.SaveAttributes();
                // The folder attributes are saved before the measurement save is started.
                depot.SaveMeasurementAsync(new Tuple<DeviceMeasurement, bool>(measurement, false));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Restarts acquisition on every exit path, including cancel and errors.
                Task.Factory.StartNew(ConnectAsync);
            }
        }

        private void control_UploadNeeded(object sender, EventArgs e)
        {
            try
            {
                var canal = (sender as CalibrationControl).Value;
                if (canal == null)
                {
                    return;
                }
                // Upload is offered only for an enabled HF channel holding at least 75% of the
                // configured pulse count. With PulseCount 200, Count must be 150 or more;
                // otherwise the request is ignored without a message.
                if (canal.IsHf && canal.IsEnabled && canal.Count >= _info.PulseCount * 0.75)
                {
                    if (MessageBox.Show(Properties.Resources.AreYouSure, Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                    {
                        return;
                    }
                    simpleIndicator.IsBusy = true;
                    // canal is passed as the task state and cast back in UploadAsync.
                    Task.Factory.StartNew(UploadAsync, canal);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void UploadAsync(object state)
        {
            try
            {
                var canal = state as DevicePDCalibration;
                if (canal == null)
                {
                    return;
                }
                lock (_lock)
                {
                    // Acquisition is stopped and the code waits one second before sending the
                    // update, all under the lock, so no restart can happen in between.
                    _module.Stop();
                    Thread.Sleep(1000);
                    // The update carries only this one channel.
                    var info = new DevicePDCalibrationInfo();
                    info.Items.Add(canal);
                    _module.Update(_connection, info);
                }
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(new Action<Exception>(e =>
                {
                    MessageBox.Show(e.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                }), ex);
            }
            finally
            {
                // Runs outside the lock; ConnectAsync takes it again to restart acquisition after
                // success or failure.
                Task.Factory.StartNew(ConnectAsync);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            simpleIndicator.IsBusy = true;
            // Acquisition starts off the UI thread, and ConnectAsync clears the indicator
            // afterwards.
            Task.Factory.StartNew(ConnectAsync);
        }

        /// <summary>
        /// This is the shared tail of the load, upload and base-trace flows. It restarts
        /// acquisition under _lock (none once Dispose has run) and always clears the busy indicator.
        /// </summary>
        private void ConnectAsync()
        {
            lock (_lock)
            {
                try
                {
                    _module?.Start(_connection, null);
                }
                catch (Exception ex)
                {
                    Dispatcher.BeginInvoke(new Action<Exception>(e =>
                    {
                        MessageBox.Show(e.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                    }), ex);
                }
                finally
                {
                    Dispatcher.BeginInvoke(new Action(() => { simpleIndicator.IsBusy = false; }));
                }
            }
        }

        /// <summary>
        /// Lays controls out in a near-square grid. The row count is the integer square root of the
        /// count (at least 1), and cols is count / rows + count % rows. For 6 or 5 controls this
        /// gives 2 rows and 3 columns; with 5, one cell stays empty. Controls are placed row by row
        /// in channel order.
        /// </summary>
        private void SetControlGridPosition()
        {
            if (_controls.Count > 0)
            {
                rootGroup.RowDefinitions.Clear();
                rootGroup.ColumnDefinitions.Clear();

                var sqrt = Math.Max(1, (int)Math.Sqrt(_controls.Count));
                var cols = Math.Max(_controls.Count / sqrt + _controls.Count % sqrt, 1);

                // A single row or column gets no definitions, so the grid uses its implicit one.
                if (sqrt > 1)
                {
                    for (int i = 0; i < sqrt; i++)
                    {
                        rootGroup.RowDefinitions.Add(new RowDefinition());
                    }
                }
                if (cols > 1)
                {
                    for (int i = 0; i < cols; i++)
                    {
                        rootGroup.ColumnDefinitions.Add(new ColumnDefinition());
                    }
                }
                var list = _controls.OrderBy(c => c.Channel).ToList();
                for (int r = 0; r < sqrt; r++)
                {
                    for (int c = 0; c < cols; c++)
                    {
                        if (list.Count > 0)
                        {
                            Grid.SetRow(list[0], r);
                            Grid.SetColumn(list[0], c);
                            list.RemoveAt(0);
                        }
                    }
                }
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // The shared values read in the constructor are written back to Settings here.
            Settings.Default.CalibrNC = _info.Ncls;
            Settings.Default.CalibrPulses = _info.PulseCount;
            // Unsubscribes first so no further device events reach the closing window.
            _module.DeviceCalibrationRecieved -= _module_DeviceCalibrationRecieved;
            // Dispose takes _lock, so it runs on a task to avoid blocking the UI while a capture
            // or upload finishes.
            Task.Factory.StartNew(Dispose);
        }

        private void Dispose()
        {
            lock (_lock)
            {
                try
                {
                    // Errors from disposing the module are ignored; the fields are cleared either
                    // way.
                    _module.Dispose();
                }
                catch { }
                finally
                {
                    _connection = null;
                    _module = null;
                }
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
