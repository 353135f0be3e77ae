/*
 * A WPF user control that keeps an embedded view, tr60Control, filled with location results
 * calculated from the signal data of a bound device. Changing the settings reloads the model from
 * LocationSettings.Data. ResetAsync then finds the device from the first binding with a positive
 * unique number and asks the data source for its newest signal time. Only when that time is later
 * than MaxDeviceTime does it decode that data set and append the calculated result events. A timer
 * repeats this check on the UI dispatcher once a model with a mapper is loaded. A separate range
 * path, run by the time selector or by toggling IsAverageResult, loads every data set in a time
 * window and appends either one averaged event per set or all events; CurrentDevice and
 * MaxDeviceTime are cleared when bindings change so the next check starts over.
 */
using JalvaRel.CommonControlos;
using JalvaRel.CommonInterfaces;
using JalvaRel.CommonObjects;
using JalvaRel.CommonObjects.Models;
using JalvaRel.Data;
using JalvaRel.Data.Processing;
using JalvaRel.Designer.DataBinding;
using HelixToolkit.Wpf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static JalvaRel.Data.CommonDataModel.DeviceMeasurement;
using TR60.Core;

namespace TR60
{
    /// <summary>
    /// Interaction logic for TR60DesignerControl.xaml
    /// </summary>
    public partial class TR60DesignerControl : UserControl, IDisposable, ISensorBindableElement, ISimpleElement, System.ComponentModel.INotifyPropertyChanged, IHint
    {
        /// <summary>
        /// The interval is 10000 ms. The timer is started only by ReloadModelAsync after a model
        /// with a mapper loads, and Elapsed fires on a thread-pool thread, which is why the handler
        /// goes through the Dispatcher.
        /// </summary>
        public System.Timers.Timer _checkTimer = new System.Timers.Timer(10000d);
        /// <summary>
        /// Newest signal time already processed. ResetAsync appends results only for a strictly
        /// later time, so DateTime.MinValue makes the first data set found load.
        /// </summary>
        public DateTime MaxDeviceTime { get; set; } = DateTime.MinValue;

        LocationSettings _settings = new LocationSettings();
        /// <summary>
        /// Starts with one binding named "Value". The constructor subscribes to each binding so
        /// that edits clear the device lookup.
        /// </summary>
        private BindingCollection _bindings = GetDefault();
        private bool _isAverageResult = true;

        public TR60DesignerControl()
        {
            InitializeComponent();

            _checkTimer.Elapsed += _checkTimer_Elapsed;
            _settings.PropertyChanged += _settings_PropertyChanged;
            foreach (var b in _bindings)
            {
                b.PropertyChanged += b_PropertyChanged;
            }
        }

        /// <summary>
        /// A value that is not LocationSettings leaves the previous instance in place. The setter
        /// calls BeginReloadModel in every case.
        /// </summary>
        public ElementSettingsBase Settings { get => _settings; set { if (_settings != null) _settings.PropertyChanged -= _settings_PropertyChanged; if (value is LocationSettings s) { _settings = s; _settings.PropertyChanged += _settings_PropertyChanged; OnPropertyChanged(); } BeginReloadModel(); } }
        private void _settings_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a change to Data reloads the model. Other settings, such as AmpThreshold, are
            // read at the next calculation.
            if (e.PropertyName == nameof(LocationSettings.Data))
            {
                BeginReloadModel();
            }
        }

        /// <summary>
        /// Stopping the timer for the duration keeps elapsed events from running ResetAsync
        /// concurrently. Dispatcher.Invoke returns the Task from ResetAsync, and that Task is
        /// awaited. If an exception is swallowed here, the timer stays stopped until the next
        /// reload starts it.
        /// </summary>
        private async void _checkTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (IsDisposed)
                    return;
                _checkTimer.Stop();
                await Dispatcher.Invoke(() => ResetAsync());
                // Dispose may run during the await, so the flag is checked again before restarting
                // the timer.
                if (IsDisposed)
                    return;
                _checkTimer.Start();
            }
            catch { }
        }


        /// <summary>
        /// Fire-and-forget entry point for synchronous callers. ReloadModelAsync handles its own
        /// exceptions.
        /// </summary>
        public async void BeginReloadModel()
        {
            await ReloadModelAsync();
        }

        /// <summary>
        /// Shows the busy indicator and stops the timer for the whole reload. It loads the model
        /// file, runs an incremental reset, restarts the timer only if the loaded model has a
        /// mapper, and shows any exception in a message box.
        /// </summary>
        private async System.Threading.Tasks.Task ReloadModelAsync()
        {
            try
            {
                if (IsDisposed)
                    return;
                indicator.IsBusy = true;
                _checkTimer.Stop();
                // The finally block still clears the busy indicator, and the timer stays stopped.
                if (_settings.Data == null)
                    return;
                await tr60Control.LoadFile(_settings.Data);
                await ResetAsync();
                if (IsDisposed)
                    return;
                if (!_checkTimer.Enabled && tr60Control.Model.Mapper != null)
                {
                    _checkTimer.Start();
                }
                // The first call already raised MaxDeviceTime, so this call appends only if a
                // newer data set appeared in the meantime.
                await ResetAsync();
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show(e.Message, string.Empty, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            finally { indicator.IsBusy = false; }
        }
        private async void Reset()
        {
            await ResetAsync();
        }

        public JalvaRel.CommonObjects.Device CurrentDevice { get; set; }

        /// <summary>
        /// Expands one compressed item into one item per block, numbered from 0 in block order.
        /// Each item copies the source device id and times and is marked decompressed.
        /// </summary>
        public static List<RawDataItem> GetRawDataItems(RawDataItem source)
        {
            var list = new List<RawDataItem>();
            uint index = 0;
            foreach (Block block in BlockCompressor.GetBlocks(source.Data))
            {
                list.Add(new RawDataItem()
                {
                    Id = index++,
                    Data = block.Data,
                    DeviceId = source.DeviceId,
                    IsDecompressed = true,
                    Savetime = source.Savetime,
                    Starttime = source.Starttime,
                    Type = block.Type,
                });
            }
            return list;
        }

        /// <summary>
        /// Reads the items in modem mode and sorts them by Type: the first non-empty type 0 item is
        /// the main data, and all type 1 items, ordered by Id, form a list. Types 2, 4 and any type
        /// above 65535 each contribute their first item's data. It returns null when no non-empty
        /// type 0 item exists.
        /// </summary>
        public static IPdDevice<IComplexPulse> LoadDeviceData(long deviceId, DateTime savetime, string deviceType)
        {
            const RawDataMode rawDataMode = RawDataMode.Modem;
            IEnumerable<RawDataItem> source = DataSourceAdapter.Current.GetRawDataItem(deviceId, savetime, true, rawDataMode);
            // For these device types, a type 3 item replaces the whole source with its blocks. If
            // there is no such item, the original items are used.
            if (deviceType == "PDAnalyzer" || deviceType == "GIS-DM" || deviceType == "TDMM3F" || (deviceType == "CDR" || deviceType == "MDR"))
            {
                RawDataItem rawDataItem = source.FirstOrDefault(b => b.Type == 3);
                if (rawDataItem != null)
                {
                    source = GetRawDataItems(rawDataItem);
                }
            }
            RawDataItem dataItem = source.FirstOrDefault(b => b.Type == 0 && b.Data != null && b.Data.Length != 0);
            var enumerable1 = source.Where(b => b.Type == 1).OrderBy(b => b.Id);
            var data1 = source.Where(b => b.Type == 2).Select(b => b.Data).FirstOrDefault();
            var data2 = source.Where(b => b.Type > 65535).Select(d => d.Data).FirstOrDefault();
            var data3 = source.Where(b => b.Type == 4).Select(d => d.Data).FirstOrDefault();
            if (dataItem != null && enumerable1 != null)
            {
                // Argument order: the data of the type above 65535 comes before the type 2 data.
                return DefaultHandlers.Items.GetSignals(deviceType, dataItem.Data, enumerable1.Select(b => b.Data).ToList(), data2, data1, data3, new List<SignalHandlerDataBlock>());
            }
            return null;
        }

        /// <summary>
        /// Incremental update. It returns quietly when there is no mapper, no binding with a
        /// positive number, no device found or no signal time. The queries run on the thread pool,
        /// and the UI is updated after each await. Example: if MaxDeviceTime is 10:00 and the
        /// newest time is 10:00, nothing happens. If the newest time is 10:05, the time text
        /// changes, that set is decoded, and its events are appended. Exceptions are swallowed.
        /// </summary>
        private async System.Threading.Tasks.Task ResetAsync()
        {
            try
            {
                if (tr60Control.Model.Mapper == null)
                    return;

                if (CurrentDevice == null)
                {
                    var binding = this.Bindings?.FirstOrDefault(b => b.DeviceUniqueNumber > 0);
                    if (binding == null)
                        return;
                    // The device found here is cached in CurrentDevice until bindings change.
                    CurrentDevice = await Task.Run(() => DataSourceAdapter.Current.LocateDevice((uint)binding.DeviceUniqueNumber));
                }

                if (CurrentDevice == null)
                    return;
                var time = await Task.Run(() => DataSourceAdapter.Current.GetMaxSignalTime(CurrentDevice.Id));
                if (time == null)
                    return;
                if (time.Value > MaxDeviceTime)
                {
                    MaxDeviceTime = time.Value;
                    timeBlock.Text = MaxDeviceTime.ToString();
                    if (CurrentDevice == null)
                        return;
                    var data = await Task.Run(() => LoadDeviceData(CurrentDevice.Id, MaxDeviceTime, CurrentDevice.Type));
                    if (data == null) return;
                    CurrentPdData = data as PdChannelCollection<IComplexPulse>;
                    // Events are calculated with the current amplitude threshold and null as the
                    // second argument.
                    tr60Control.AppendResult(await tr60Control.Model.CalculateResultEvents(CurrentPdData, null, _settings.AmpThreshold));
                }
            }
            catch { }
        }

        public PdChannelCollection<IComplexPulse> CurrentPdData { get; set; }

        public string Hint => "TR60";
        public bool DesignerToolTipNeeded => false;

        public System.Drawing.Image Image => Properties.Resources.tr_loc;

        private static BindingCollection GetDefault()
        {
            return new BindingCollection()
            {
                new SensorBinding("Value", "Value"),
            };
        }

        /// <summary>
        /// Setting this unhooks the old bindings and copies the new ones. It clears the cached
        /// device and time so the next reset finds the device again and loads its newest set. The
        /// reset starts before the handlers on the new bindings are attached.
        /// </summary>
        public IEnumerable<SensorBinding> Bindings
        {
            get { return _bindings; }
            set
            {
                if (this._bindings != null)
                {
                    foreach (var b in this._bindings)
                    {
                        b.PropertyChanged -= b_PropertyChanged;
                    }
                }
                this._bindings = new BindingCollection(value);
                this.CurrentDevice = null;
                this.MaxDeviceTime = DateTime.MinValue;
                this.Reset();
                foreach (var b in this._bindings)
                {
                    b.PropertyChanged += b_PropertyChanged;
                }
            }
        }

        /// <summary>
        /// Any change to a binding drops the cached device. Without a mapper, the whole model
        /// reloads; otherwise only the incremental reset runs.
        /// </summary>
        private async void b_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            CurrentDevice = null;
            MaxDeviceTime = DateTime.MinValue;
            if (tr60Control.Model.Mapper == null)
            {
                await ReloadModelAsync();
            }
            else
            {
                Reset();
            }
        }

        #region PropertyChanged
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        #endregion //PropertyChanged

        #region IDisposable
        public bool IsDisposed { get; private set; }
        /// <summary>
        /// The flag is set first so that handlers resuming after an await stop. The timer is
        /// unhooked and disposed, and errors are ignored.
        /// </summary>
        public void Dispose()
        {
            try
            {
                this.IsDisposed = true;
                if (_checkTimer == null) return;
                _checkTimer.Elapsed -= _checkTimer_Elapsed;
                _checkTimer.Dispose();
            }
            catch { }
        }
        #endregion //IDisposable

        private void range_Click(object sender, RoutedEventArgs e)
        {
            // Closing before opening makes a click show the popup again even when it is already
            // open.
            rangePopup.IsOpen = false;
            rangePopup.IsOpen = true;
        }

        /// <summary>
        /// If actualRange is false, the window keeps the length of to - from but ends at the newest
        /// signal time. For example, 08:00–10:00 with the newest time 15:30 becomes 13:30–15:30. If
        /// actualRange is true, from and to are used as given.
        /// </summary>
        private async System.Threading.Tasks.Task ResetRange(DateTime from, DateTime to, bool actualRange)
        {
            if (tr60Control.Model.Mapper == null)
                return;
            if (CurrentDevice == null)
            {
                var binding = this.Bindings?.FirstOrDefault(b => b.DeviceUniqueNumber > 0);
                if (binding == null)
                    return;
                CurrentDevice = await Task.Run(() => DataSourceAdapter.Current.LocateDevice((uint)binding.DeviceUniqueNumber));
            }
            if (CurrentDevice == null)
                return;
            var maxTime = await Task.Run(() => DataSourceAdapter.Current.GetMaxSignalTime(CurrentDevice.Id));
            if (maxTime == null)
                return;
            var timeRange = to - from;
            DateTime rstart = maxTime.Value - timeRange;
            DateTime rend = maxTime.Value;
            if (actualRange)
            {
                rstart = from;
                rend = to;
            }
            var range = await Task.Run(() => DataSourceAdapter.Current.DataSetTimeInRange(rstart, rend, CurrentDevice.Id, true));
            List<ResultEvent> results = new List<ResultEvent>();
            // Read once so that a toggle during the loop cannot mix averaged and raw results.
            var avg = IsAverageResult;
            foreach (var time in range)
            {
                try
                {
                    var data = await Task.Run(() => LoadDeviceData(CurrentDevice.Id, time, CurrentDevice.Type));
                    if (data == null) continue;
                    var resultEvents = await tr60Control.Model.CalculateResultEvents(data as JalvaRel.Data.PdChannelCollection<IComplexPulse>, null, _settings.AmpThreshold);
                    // Each data set adds one event at the mean coordinates. A set with no events
                    // makes Average throw, and the catch skips that set.
                    if (avg)
                    {
                        results.Add(new ResultEvent()
                        {
                            locx = resultEvents.Average(i => i.locx),
                            locy = resultEvents.Average(i => i.locy),
                            locz = resultEvents.Average(i => i.locz),
                        });
                        continue;
                    }
                    if (resultEvents.Count > 0)
                        results.AddRange(resultEvents);
                }
                catch { }
            }
            // All collected events are appended in one call, and the time text shows the range
            // that was queried.
            tr60Control.AppendResult(results);
            timeBlock.Text = $"{rstart} - {rend}";
        }

        /// <summary>
        /// Disables the control while loading. The CurrentTimeSpan selection type uses the exact
        /// selector range, and errors appear in a message box titled with the host window.
        /// </summary>
        private async void ResetRange()
        {
            try
            {
                this.IsEnabled = false;
                await ResetRange(selector.Start, selector.End, selector.TimeSelectionType == JalvaRel.CommonControlos.EnumTimeSelectionType.CurrentTimeSpan);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            finally { this.IsEnabled = true; }
        }
        /// <summary>
        /// Setting a different value recomputes the range results; setting the same value does
        /// nothing.
        /// </summary>
        public bool IsAverageResult
        {
            get => _isAverageResult;
            set
            {
                if (_isAverageResult == value) return;
                _isAverageResult = value;
                ResetRange();
            }
        }
        private void selector_RefreshNeeded(object sender, EventArgs e)
        {
            ResetRange();
        }

        /// <summary>
        /// Opens a modal details window for this control, owned by the containing window.
        /// </summary>
        private void details_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                new DetailsWindow(this)
                {
                    Owner = Window.GetWindow(this),
                }.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
    }
}
