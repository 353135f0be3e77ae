/*
 * Runs a WPF dialog that calibrates device channels one at a time. The constructor starts a
 * background load of the current calibration over a Modbus master. The results fill one
 * CalibrationStatus row per channel, matched by channel number. A Start button calibrates a single
 * channel, and its progress and result arrive through the module's DeviceCalibrationRecieved
 * event, which Sync applies on the UI thread. Save writes every row's sensitivity back, and Cancel
 * writes the originally loaded configuration back only after a channel was recalibrated on the
 * device; both do this through SaveAsync on a background task, which then closes the dialog via
 * DialogResult.
 */
using Privilix.Portable.Properties;
using Modbus.Device;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Privilix.Portable
{
    using JalvaRel.IO;
    using Privilix.Portable.Calibration;

    public partial class CalibrationWindowOneByOne : Window, INotifyPropertyChanged
    {
        private readonly object _lock = new object();
        private readonly List<CalibrationControl> _controls = new List<CalibrationControl>();
        private readonly CalibrationGeneratorInfo _info = new CalibrationGeneratorInfo();
        /// <summary>
        /// Rows bound as the window's DataContext; they are added and updated only through the
        /// dispatcher, since they back the UI.
        /// </summary>
        private readonly ObservableCollection<CalibrationStatus> _status = new ObservableCollection<CalibrationStatus>();

        private IDeviceConnection _connection;
        private IDevicePDCalibration _module;
        private CultureInfo _culture;

        /// <summary>
        /// Configuration as read when the window opened; Cancel sends it back to the device to undo
        /// recalibrations.
        /// </summary>
        private DevicePDCalibrationInfo _initialCalibrationInfo;

        /// <summary>
        /// Gates starting a calibration: false until loading finishes and while a started channel
        /// has not reported ready or failed.
        /// </summary>
        private bool _canStart;

        public CalibrationWindowOneByOne(IDeviceConnection connection, IDevicePDCalibration module)
        {
            this.InitializeComponent();
            // Captured here so the background load can run with the same culture as the UI thread.
            _culture = Thread.CurrentThread.CurrentUICulture;
            _connection = connection;
            _module = module;
            // Subscribed before loading starts and detached again in Window_Closed.
            _module.DeviceCalibrationRecieved += _module_DeviceCalibrationRecieved;
            this.DataContext = _status;
            // The indicator stays busy until the finally block of CheckAsync clears it.
            this.simpleIndicator.IsBusy = true;
            Task.Factory.StartNew(this.CheckAsync);

        }
        /// <summary>
        /// Keeps every row's Width equal to the widest text block measured so far, so columns line
        /// up; widths 80, 120, 100 leave all rows at 120.
        /// </summary>
        private void TextBlock_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var _tBlock = sender as TextBlock;
            if (_tBlock == null)
            {
                return;
            }
            var width = _tBlock.ActualWidth;

            foreach (var status in _status)
            {
                // Width starts as NaN, and any comparison with NaN is false, so the first
                // measurement must be taken directly.
                if (double.IsNaN(status.Width))
                {
                    status.Width = width;
                    continue;
                }
                if (width > status.Width)
                {
                    status.Width = width;
                }
            }

        }

        /// <summary>
        /// Runs on a worker task, so every UI change inside it goes through the Dispatcher.
        /// </summary>
        private void CheckAsync()
        {
            try
            {
                Thread.CurrentThread.CurrentUICulture = _culture;
                Thread.CurrentThread.CurrentCulture = _culture;
                // An unsupported device only shows a warning; the finally block still enables
                // Start and clears the busy indicator.
                if (!SettingsManager.CanHandleDeviceType(_connection))
                {
                    
                    this.Dispatcher.Invoke(
                        () =>
                        {
                            MessageBox.Show(Properties.Resources.WrongDevice, this.Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        });
                    return;

                }
                // The Modbus master exists only for the load and is disposed when the block ends.
                using (var master = _connection.ValdConnection.CreateModbusMaster())
                {
                    _initialCalibrationInfo = _module.LoadConfiguration(master, _connection);
                    // The loaded info is handed to the UI thread as an argument, because _status
                    // is bound to the view.
                    this.Dispatcher.BeginInvoke((Action<DevicePDCalibrationInfo>)((dic) =>
                    {
                        // A row is created for each channel of the module settings, even if the
                        // loaded info lacks it; such rows keep NaN sensitivity and default flags.
                        for (uint i = 0; i < _module.Settings.ChannelCount; i++)
                        {
                            _status.Add(new CalibrationStatus() { Channel = i});
                        }

                        // Join by channel number; loaded items whose channel has no row are
                        // ignored.
                        foreach (var entity in from a in dic.Items
                                               join b in _status on a.Channel equals b.Channel
                                               select new { Info = a, Status = b })
                        {
                            entity.Status.IsReady = entity.Info.Info.WasCalibrated;
                            entity.Status.IsEnabled = entity.Info.IsEnabled;
                            entity.Status.Sens = entity.Info.Sens;
                            // The Sens setter just set HasChanged, so it is cleared so loaded
                            // values do not count as user edits.
                            entity.Status.HasChanged = false;
                            entity.Status.NativeName = entity.Info.Info.Name;
                        }

                    }), _initialCalibrationInfo);

                }

            }
            catch (Exception e)
            {

                this.Dispatcher.Invoke(
                    (Action<Exception>)((e1) =>
                    {
                        MessageBox.Show(e1.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }), e);

            }
            finally
            {
                // Runs after success, failure and the wrong-device return alike, so Start becomes
                // available in every case.
                this.Dispatcher.Invoke(() =>
                {
                    this.CanStart = true;
                    this.simpleIndicator.IsBusy = false;
                });
            }
        }

        /// <summary>
        /// BeginInvoke queues Sync on the UI thread without blocking the code that raised the
        /// event.
        /// </summary>
        void _module_DeviceCalibrationRecieved(object sender, DeviceCalibrationRecievedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action<DeviceCalibrationRecievedEventArgs>(this.Sync), e);
        }

        /// <summary>
        /// Applies one progress or result report; only the first item of the report is used, and a
        /// report for an unknown channel is dropped.
        /// </summary>
        private void Sync(DeviceCalibrationRecievedEventArgs e)
        {
            try
            {
                var obj = e.Info.Items.FirstOrDefault();
                if (obj == null)
                {
                    return;
                }
                var status = _status.FirstOrDefault(s => s.Channel == obj.Channel);   
                if (status == null)
                {
                    return;
                }
                status.IsReady = obj.IsReady;

                // On completion the measured sensitivity is adopted, and the edit flag set by the
                // Sens setter is cleared. HasDeviceChanged records that the device now differs
                // from the initial configuration, which Cancel checks.
                if (status.IsReady)
                {
                    status.Sens = obj.Sens;
                    status.HasChanged = false;
                    status.HasDeviceChanged = true;
                }
                // Calibration counts as finished when ready or failed; for example, not ready, no
                // exception and progress 40 gives CanStart false, IsRunning true and Progress 40.
                this.CanStart = status.IsReady || obj.Exception != null;
                status.IsRunning = !this.CanStart;
                if (status.IsRunning)
                {
                    status.Progress = obj.Progress;
                }
                else 
                {
                    status.Progress = 0;
                }
                if (obj.Exception != null)
                {
                    MessageBox.Show(obj.Exception.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch 
            {
            }
        }
        /// <summary>
        /// Persists Charge and Freq to the settings, then detaches the handler before disposing the
        /// module so no late report reaches the closed window.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                Settings.Default.Save();
                _module.DeviceCalibrationRecieved -= _module_DeviceCalibrationRecieved;
                _module.Dispose();
            }
            catch 
            {}
        }

        /// <summary>
        /// Raises PropertyChanged only on an actual change.
        /// </summary>
        public bool CanStart 
        {
            get
            {
                return _canStart;
            }
            set 
            {
                if (_canStart == value) 
                {
                    return;
                }
                _canStart = value;
                this.OnPropertyChanged("CanStart");
            }
        }
	    public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The row to calibrate comes from the clicked element's Tag.
        /// </summary>
        private void start_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var control = (sender as FrameworkElement).Tag as CalibrationStatus;
                if (control == null)
                {
                    return;
                }
                // Only one row is shown as running at a time.
                foreach (var stat in _status) 
                {
                    stat.IsRunning = false;
                }
                // The flags are set after Start returns, so a throwing Start leaves the rows and
                // CanStart as they were.
                _module.Start(_connection, new CalibrationStartInfo()
                {
                    Channel = control.Channel,
                    Charge = this.Charge,
                    Freq = this.Freq
                });
                control.IsRunning = true;
                // Stays false until Sync sees the channel ready or failed.
                this.CanStart = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Kept in application settings, which Window_Closed saves, so the value survives restarts;
        /// it is sent with each calibration start.
        /// </summary>
        public double Charge
        {
            get
            {
                return Settings.Default.CalibrationCharge;
            }
            set
            {
                Settings.Default.CalibrationCharge = value;
                OnPropertyChanged("Charge");
            }
        }
        /// <summary>
        /// Stored and persisted like Charge and sent with each start.
        /// </summary>
        public double Freq 
        {
            get
            {
                return Settings.Default.CalibrationFreq;
            }
            set
            {
                Settings.Default.CalibrationFreq = value;
                OnPropertyChanged("Freq");
            }
        }

        /// <summary>
        /// With no recalibration on the device, the dialog closes with false at once.
        /// </summary>
        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!_status.Any(s => s.HasDeviceChanged))
                {
                    DialogResult = false;
                    return;
                }
                // Otherwise the initial configuration is written back first, and SaveAsync then
                // closes the dialog with false.
                Task.Factory.StartNew(this.SaveAsync, new Tuple<bool, DevicePDCalibrationInfo>(false, _initialCalibrationInfo));
                simpleIndicator.IsBusy = true;

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With no edited row, the dialog closes with true without writing anything.
                if (!_status.Any(s => s.HasChanged))
                {
                    this.DialogResult = true;
                    return;
                }
                // Every row is sent, not only the edited ones, using the unrounded ActualSens.
                var info = new DevicePDCalibrationInfo();
                foreach (var stat in _status)
                {
                    info.Items.Add(new DevicePDCalibration()
                    {
                        Channel = stat.Channel,
                        Sens = stat.ActualSens
                    });
                }
                Task.Factory.StartNew(SaveAsync, new Tuple<bool, DevicePDCalibrationInfo>(true, info));
                simpleIndicator.IsBusy = true;

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// State is a Tuple of the dialog result to set and the configuration to write.
        /// </summary>
        void SaveAsync(object state) 
        {
            try
            {
                var tuple = state as Tuple<bool, DevicePDCalibrationInfo>;
                if (tuple == null) 
                {
                    return;
                }
                // DialogResult is set only if Update returns; on an exception the message is shown
                // and the dialog stays open.
                _module.Update(_connection, tuple.Item2);
                this.Dispatcher.BeginInvoke((Action<bool>) ((r) => 
                {
                    this.DialogResult = r;
                }), tuple.Item1);

            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke((Action<Exception>)((e) =>
                {
                    MessageBox.Show(e.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                }), ex);
            }
            finally
            {
                // The busy indicator is cleared whether the write succeeded or not.
                this.Dispatcher.BeginInvoke(() =>
                {
                    this.simpleIndicator.IsBusy = false;
                });
            }
        }


    }

    /// <summary>
    /// Bound row model for one channel, tracking calibration state, sensitivity and the two change
    /// flags that Save and Cancel check.
    /// </summary>
    internal sealed class CalibrationStatus : INotifyPropertyChanged
    {
        /// <summary>
        /// NaN means no sensitivity is known for the channel.
        /// </summary>
        double _sens = Double.NaN;
        double _width = Double.NaN;

        private uint _channel;
        private bool _isEnabled;
        private bool _isReady;
        private double _progress;
        private bool _isRunning;

        public uint Channel
        {
            get 
            {
                return _channel;
            }
            set 
            {
                _channel = value;
                OnPropertyChanged("Channel");
            }
        }

        public string NativeName 
        {
            get;
            set;
        }

        /// <summary>
        /// Labels use 1-based channel numbers: channel 0 without a native name reads as the Channel
        /// resource followed by 1.
        /// </summary>
        public string Name
        {
            get
            {
                if (String.IsNullOrEmpty(NativeName)) 
                {
                    return String.Format("{0} {1}", Resources.Channel, _channel + 1);
                }
                return String.Format("{0} ({1} {2})", NativeName, Resources.Channel, _channel + 1);
            }
        }

        public bool IsEnabled
        {
            get 
            {
                return _isEnabled;
            }
            set 
            {
                _isEnabled = value;
                OnPropertyChanged("IsEnabled");
            }
        }

        /// <summary>
        /// Text taken from the Enabled or Disabled resource, depending on IsEnabled.
        /// </summary>
        public string IsEnabledHint 
        {
            get 
            {
                if (!this.IsEnabled) {
                    return Resources.Disabled;
                }
                return Resources.Enabled;
            }
        }

        public bool IsReady 
        {
            get 
            {
                return _isReady;
            }
            set 
            {
                _isReady = value;
                OnPropertyChanged("IsReady");
            }
        }

        public double Progress
        {
            get
            {
                return _progress;
            }
            set
            {
                _progress = value;
                OnPropertyChanged("Progress");
            }
        }

        public bool IsRunning
        {
            get
            {
                return _isRunning;
            }
            set 
            {
                _isRunning = value;
                OnPropertyChanged("IsRunning");
            }
        }

        /// <summary>
        /// The getter rounds to two decimals for display and passes NaN through unchanged; the
        /// setter marks the row as edited on every change.
        /// </summary>
        public double Sens 
        {
            get 
            {
                if (Double.IsNaN(_sens)) 
                {
                    return _sens;
                }
                return Math.Round(_sens, 2);
            }
            set 
            {
                if (_sens == value) 
                {
                    return;
                }
                _sens = value;
                OnPropertyChanged("Sens");
                this.HasChanged = true;
            }
        }

        public double Width 
        {
            get 
            {
                return _width;
            }
            set 
            {
                if (_width == value) 
                {
                    return;
                }
                _width = value;
                OnPropertyChanged("Width");
            }
        }

        /// <summary>
        /// HasChanged is set by the Sens setter and cleared after load or a finished calibration,
        /// and it decides whether Save writes. HasDeviceChanged decides whether Cancel restores.
        /// Neither raises PropertyChanged.
        /// </summary>
        public bool HasChanged { get; set; }
        public bool HasDeviceChanged { get; set; }

        /// <summary>
        /// Unrounded value, used when saving so the device gets the full precision.
        /// </summary>
        public double ActualSens 
        {
            get 
            {
                return _sens;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }


    /// <summary>
    /// One-way converter: true selects the power-on image, and any other value, including null,
    /// selects the power-off image.
    /// </summary>
    internal sealed class CalibrationImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool && (bool)value)
            {
                return "Images/power_on.png";
            }
            return "Images/power_off.png";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

}
