/*
 * Runs PD expert analysis of a device's pulse data on a background task and shows the resulting
 * defect descriptions in a list. Init stores the pulses, save time, device data and channel names,
 * and decides whether the averaged-matrix checkbox appears. Recalculate then starts ProcessAsync
 * on a worker thread, which, under a lock, asks the result provider for descriptions in matrix or
 * regular mode, merges them with Join and hands them to SyncResult on the UI thread.
 * _isAllCalculated keeps work from being repeated: Recalculate only starts a task while it is
 * false, and changing Matrix resets it. Left Ctrl+Left Shift+Space opens a details dialog for the
 * last result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CustomControls.WPF.Theme.Silver;
using JalvaRel.Data;
using JalvaRel.PdExpert;
using JalvaRel.Server.Diagnostic.Charts;
using netExtensionLib.net4.Wpf;

namespace JalvaRel.Server.Diagnostic.Tools
{
    public partial class PdExpertControl : UserControl, INotifyPropertyChanged, IChannelPhaseChanged
    {
        /// <summary>
        /// Obtained once when the control is built; the same provider serves every calculation and
        /// is exposed through Provider.
        /// </summary>
        private readonly IPdExpertResultProvider _provider = PdExpertResultProvider.Init();
        /// <summary>
        /// Starts from the saved user setting. The Matrix getter ORs it with _matrixOnly, so a
        /// matrix-only device always reads as matrix mode.
        /// </summary>
        private bool _matrix = Properties.Settings.Default.PDEXPERT_USESum;
        private DateTime _saveTime;
        private string _deviceType;
        private long _deviceId;

        private Dictionary<int, string> _channelNames = new Dictionary<int, string>();
        private bool _matrixOnly;

        /// <summary>
        /// Serializes ProcessAsync runs, so tasks started by quick successive Recalculate calls
        /// never compute or write _result at the same time.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Set when a run ends with non-empty data; while true, Recalculate starts no task.
        /// </summary>
        private bool _isAllCalculated;

        private bool _joinDefects = true;
        private IPdDevice<IComplexPulse> _pulses;

        /// <summary>
        /// Filled through the out parameter of the last provider call and read by ShowResult.
        /// </summary>
        private PdExpertResult _result;
        private bool _showPdArea;
        private bool _force120Shift;

        public PdExpertControl()

        {
            InitializeComponent();
            JalvaRel.PdExpert.PdExpert.SetDefaultName();
        }
        public IPdExpertResultProvider Provider { get { return _provider; } }
        public bool Matrix
        {
            get { return _matrix || _matrixOnly; }
            // Saves the choice to settings and clears _isAllCalculated before recalculating;
            // without the reset, Recalculate would start nothing.
            set
            {
                if (_matrix == value)
                    return;
                _matrix = value;

                Properties.Settings.Default.PDEXPERT_USESum = value;
                OnPropertyChanged("Matrix");
                _isAllCalculated = false;
                Recalculate();
            }
        }

        /// <summary>
        /// Only matrix items that are enabled and have a positive measurement length count as a
        /// usable matrix.
        /// </summary>
        private void SetMatrixVisibility()
        {
            if (_matrixOnly)
            {
                matrixCb.Visibility = Visibility.Collapsed;
                return;
            }
            if (_pulses != null && _pulses.Matrix != null)
            {
                if (_pulses.Matrix.Any(i => i.IsEnabled && i.MeasurementLenght > 0))
                {
                    // Restores matrix mode from the saved setting when the data now has a usable
                    // matrix.
                    if (!_matrix && Properties.Settings.Default.PDEXPERT_USESum)
                    {
                        _matrix = true;
                        OnPropertyChanged("Matrix");
                    }

                    // When individual pulses exist as well, the user may choose. The label shows
                    // the longest measurement length as a TimeSpan, so 90 seconds reads 00:01:30.
                    if (_pulses.SelectMany(i => i).Any())
                    {
                        matrixCb.Content = string.Format("{0} {1}", Properties.Resources.AvgPRPD, TimeSpan.FromSeconds(_pulses.Matrix.Max(i => i.MeasurementLenght)));
                        matrixCb.Visibility = Visibility.Visible;
                        return;
                    }
                    // There are no pulses, only a matrix, so matrix mode is forced on. No change
                    // notification is raised on this path.
                    _matrix = true;
                    matrixCb.Visibility = Visibility.Collapsed;
                    return;
                }
            }
            // No usable matrix exists, so matrix mode is switched off.
            if (_matrix)
            {
                _matrix = false;
                OnPropertyChanged("Matrix");
            }
            matrixCb.Visibility = Visibility.Collapsed;
        }

        public Dictionary<int, string> ChannelNames
        {
            get { return _channelNames; }
            set
            {
                _channelNames = value;
                OnPropertyChanged("ChannelNames");
            }
        }

        /// <summary>
        /// Setting true stops the next Recalculate; setting false makes it compute again.
        /// </summary>
        public bool IsAllCalculated { get { return _isAllCalculated; } set { _isAllCalculated = value; } }

        /// <summary>
        /// Pushes the mode to every PRPDControl in this control's visual tree. Exceptions are
        /// swallowed.
        /// </summary>
        public void SetMode(PRPDMode mode)
        {
            try
            {
                foreach (var child in this.FindVisualChildren<PRPDControl>())
                {
                    child.Mode = mode;
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Does not start a calculation; the caller must call Recalculate afterwards. _matrixOnly
        /// is set first because SetMatrixVisibility reads it.
        /// </summary>
        public void Init(IPdDevice<IComplexPulse> pulses, DateTime savetime, string deviceType, long deviceId, Dictionary<int, string> channelNames, bool matrixOnly)
        {
            _matrixOnly = matrixOnly;
            

            ChannelNames = channelNames;
            _pulses = pulses;
            _saveTime = savetime;
            _deviceType = deviceType;
            _deviceId = deviceId;

            SetMatrixVisibility();
        }

        public IPdDevice<IComplexPulse> Pulses { get { return _pulses; } set { _pulses = value; } }

        /// <summary>
        /// The task is not awaited. Errors inside ProcessAsync are handled there, so the catch here
        /// only covers starting the task.
        /// </summary>
        public void Recalculate()
        {
            try
            {
                HideIndicator();
                if (!_isAllCalculated)
                    Task.Factory.StartNew(this.ProcessAsync);
            }
            catch (Exception ex)
            {
                HideIndicator();
                MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Goes through Dispatcher.Invoke so the worker thread can call it; it disables the whole
        /// control while busy.
        /// </summary>
        public void ShowIndicator()
        {
            try
            {
                Dispatcher.Invoke(new Action(() =>
                    {
                        try
                        {
                            indicator.IsBusy = true;
                            IsEnabled = false;
                        }
                        catch
                        {
                            // ignored
                        }
                    }));
            }
            catch
            {
                // ignored
            }
        }

        public void HideIndicator()
        {
            try
            {
                Dispatcher.Invoke(new Action(() =>
                    {
                        try
                        {
                            indicator.IsBusy = false;
                            IsEnabled = true;
                        }
                        catch
                        {
                            // ignored
                        }
                    }));
            }
            catch
            {
                // ignored
            }
        }


        private void ProcessAsync()
        {
            lock (_lock)
            {
                // A local copy, so the final flag check in the finally block tests the same data
                // that was sent to the provider.
                var list = _pulses;

                try
                {
                    
                    ShowIndicator();
                    IEnumerable<ResultDescription> autoDescriptions = null;
                    // Checked again inside the lock, so a task that waited behind a completed run
                    // does nothing.
                    if (!_isAllCalculated)
                    {
                        autoDescriptions = _provider.GetResultDescription(list, _deviceId, Matrix
                                                                                            ? ProcessingMode.Matrix
                                                                                            : ProcessingMode.Regular,
                            out _result, _force120Shift, Properties.Settings.Default.ShowFilteredOnly);
                    }
                    if (autoDescriptions != null)
                    {
                        // Join runs on the worker thread. Dispatcher.Invoke then blocks until
                        // SyncResult has finished on the UI thread, with isAuto passed as true.
                        Dispatcher.Invoke(new ResultInvoker(SyncResult), Join(autoDescriptions), true);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
                    // Returning from the catch still runs the finally block below.
                    return;
                }
                finally
                {
                    // Computed from the data alone, whether or not the provider threw. Null or
                    // empty data leaves the flag false, so the next Recalculate tries again.
                    _isAllCalculated = list != null && (list.Any() || list.Matrix != null && list.Matrix.Any());
                    HideIndicator();
                }
            }
        }

        /// <summary>
        /// Read by Join on each call; changing it raises no notification and starts no
        /// recalculation.
        /// </summary>
        public bool JoinDefects
        {
            get { return _joinDefects; }
            set { _joinDefects = value; }
        }

        public bool ShowPdArea
        {
            get { return _showPdArea; }
            set
            {
                _showPdArea = value;
                OnPropertyChanged("ShowPdArea");
            }
        }

        /// <summary>
        /// Changing it neither resets _isAllCalculated nor recalculates; the new value is used by
        /// the next calculation that runs.
        /// </summary>
        public bool Force120Shift
        {
            get { return _force120Shift; }
            set
            {
                if (_force120Shift == value)
                    return;
                _force120Shift = value;
                OnPropertyChanged("Force120Shift");
            }
        }

        /// <summary>
        /// Groups by channel, then by defect Id. A group with one item passes through unchanged; a
        /// larger group is merged into its first item, which is modified in place. Example: Pdi 3
        /// and 5 with PowerAbs 70 and 50 give Pdi 8, PowerAbs min(120, 100) = 100, and the average
        /// Reliability. Returns null for null input.
        /// </summary>
        public IEnumerable<ResultDescription> Join(IEnumerable<ResultDescription> defects)
        {
            if (defects != null)
            {
                if (_joinDefects)
                {
                    var result = new List<ResultDescription>();
                    foreach (var groupByChannel in defects.GroupBy(d => d.Channel))
                    {
                        foreach (var groupById in groupByChannel.GroupBy(d => d.Defect.Id))
                        {
                            var items = groupById.ToArray();
                            if (items.Length == 1)
                            {
                                result.AddRange(items);
                                continue;
                            }
                            var first = items[0];

                            first.Pdi = items.Sum(d => d.Pdi);
                            first.PowerAbs = Math.Min(items.Sum(d => d.PowerAbs), 100);
                            first.Reliability = items.Average(i => i.Reliability);
                            first.PowerFromGroup = items.Max(i => i.PowerFromGroup);
                            for (int i = 1; i < items.Length; i++)
                            {
                                // When both matrices are unconverted and both sources are
                                // DevicePdMatrix, the later items are appended to the first
                                // source. Unconverted matrices with other source types are not
                                // merged at all.
                                if (first.Domain.Matrix != null 
                                    && first.Domain.Matrix.ConversionType == MatricConversionType.none
                                    && items[i].Domain.Matrix != null
                                    && items[i].Domain.Matrix.ConversionType == MatricConversionType.none)
                                {
                                    var src = first.Domain.Matrix.Source as DevicePdMatrix;
                                    var newSrc = items[i].Domain.Matrix.Source as DevicePdMatrix;
                                    if (src != null && newSrc != null)
                                    {
                                        foreach (var newItem in newSrc.Items)
                                        {
                                            src.Items.Add(newItem);
                                        }
                                    }
                                }
                                else
                                    first.Domain.Join(items[i].Domain);
                            }
                            result.Add(first);
                        }
                    }
                    return result.OrderBy(i => i.Pdi).ToArray();
                }
                // With joining off, the defects are only sorted by ascending Pdi.
                return defects.OrderBy(d => d.Pdi).ToArray();
            }
            return null;
        }

        /// <summary>
        /// Lets SyncResult be passed to Dispatcher.Invoke along with its arguments.
        /// </summary>
        private delegate void ResultInvoker(IEnumerable<ResultDescription> defects, bool isAuto);


        /// <summary>
        /// Must run on the UI thread. The list is hidden when there are no defects.
        /// </summary>
        private void SyncResult(IEnumerable<ResultDescription> defects, bool isAuto)
        {
            try
            {
                if (defects.Any())
                {
                    autoList.Visibility = Visibility.Visible;
                }
                else
                {
                    autoList.Visibility = Visibility.Collapsed;
                }
                // Clearing ItemsSource first makes the list drop its old items before binding the
                // new sequence.
                autoList.ItemsSource = null;
                // This order (severity descending, then channel, then power descending) replaces
                // the Pdi order from Join. It is a lazy query, so it is evaluated whenever the
                // list reads it.
                autoList.ItemsSource = defects.OrderByDescending(d => d.Defect.Severity).ThenBy(d => d.Channel).ThenByDescending(d => d.PowerAbs);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            finally
            {
                HideIndicator();
            }
            
        }

        public event EventHandler ChannelPhaseChanged;

        internal virtual void OnChannelPhaseChanged()
        {
            // Copying the handler first keeps a subscriber removed between the null check and the
            // call from causing a null reference.
            EventHandler handler = ChannelPhaseChanged;
            if (handler != null) handler(this, new EventArgs());
        }


        #region Реализация реализация интерфейса INotifyPropertyChanged
        /// <summary>
        /// Событие, вызываемое при изменении какого-либо свойства
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Вызывает событие <see cref="PropertyChanged"/>. Данный метод вызывается каждым сеттером, вызывая тем самым событие <see cref="PropertyChanged"/>
        /// </summary>
        /// <param name="propertyName">Имя свойства устанавливаемого сеттера</param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        private void this_KeyDown(object sender, KeyEventArgs e)
        {

            // Only the left Ctrl and left Shift keys are checked.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.LeftShift) && e.Key == Key.Space)
            {
                ShowResult();
            }
        }

        private void ShowResult()
        {
            // Does nothing before the first calculation has produced a result; the dialog is modal
            // and owned by the window that hosts this control.
            if (_result != null)
            {
                var pdDetails = new PdDetails(_result) { Owner = Window.GetWindow(this) };
                pdDetails.ShowDialog();
            }
        }

    }
}
