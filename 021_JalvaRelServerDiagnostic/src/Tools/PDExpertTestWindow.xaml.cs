/*
 * Window for testing one defect rule against a device that the injected loader supplies. It draws
 * the PRPD chart (prpd) for the channel picked in channelCombo and overlays the rule's phase
 * zones. Load fills the channel list and resets the shift and noise, then calls DrawPrpd. DrawPrpd
 * works out a default noise level whenever _noise is null and applies the user shift through
 * SetPhaseShift. test_Click builds PdExpertSettings from the defect and its base rule, and pushes
 * the noise level into every channel and matrix entry. It then analyses the chosen channel only,
 * fills the cluster list and toggles the i_ok and i_none indicators. Errors in each of these paths
 * are shown in a message box instead of being thrown.
 */
using JalvaRel.Data;
using JalvaRel.PdExpert;
using JalvaRel.Reporting;
using JalvaRel.Server.Diagnostic.Charts;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Annotations;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using System.Collections.ObjectModel;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    ///     Логика взаимодействия для PDExpertTestWindow.xaml
    /// </summary>
    public partial class PDExpertTestWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Its Load result may be null, and then the current device, results and chart are left as
        /// they are.
        /// </summary>
        private readonly IPdDeviceLoader _pdDeviceLoader;
        private IPdDevice<IComplexPulse> _device;
        /// <summary>
        /// Bound to clusterList. It is cleared on every load, defect change and test run, so it
        /// only ever holds groups from the latest analysis.
        /// </summary>
        private readonly ObservableCollection<PDDomain> _result = new ObservableCollection<PDDomain>();
        private readonly List<PdDefect> _baseRules;
        /// <summary>
        /// Debounce timer: each Shift assignment restarts it, so the chart is redrawn once, 200 ms
        /// after the last change. The tick handler stops it, so it fires only once.
        /// </summary>
        private DispatcherTimer _shiftTimer = new DispatcherTimer()
        {
            Interval = TimeSpan.FromMilliseconds(200)
        };
        /// <summary>
        /// Compared with the device's own phase shift; the difference is applied as AdditionalShift
        /// to every pulse and matrix entry.
        /// </summary>
        private double _shift;
        /// <summary>
        /// A null value means no level has been chosen yet. DrawPrpd then sets 0 for an HF channel
        /// or matrix entry and -75 otherwise. Load and a channel change reset it to null.
        /// </summary>
        private double? _noise;

        public PDExpertTestWindow(IPdDeviceLoader pdDeviceLoader, PdDefect defect, List<PdDefect> baseRules)
        {
            _baseRules = baseRules;
            _defect = defect;
            _pdDeviceLoader = pdDeviceLoader;
            InitializeComponent();
            // Bound before any load, so results added later appear in the list without rebinding.
            clusterList.ItemsSource = _result;
            SetTitle();
            // Four filter entries with ids 0 to 3 and fixed colors. Toggling any of them goes
            // through i_PropertyChanged.
            _filter = new[]
            {
                new FilterItem(JalvaRel.PdExpert.Properties.Resources.Z1, true, 0, System.Windows.Media.Colors.Black),
                new FilterItem(JalvaRel.PdExpert.Properties.Resources.Z11, true, 1, System.Windows.Media.Colors.Red),
                new FilterItem(JalvaRel.PdExpert.Properties.Resources.Z2, true, 2, System.Windows.Media.Colors.Blue),
                new FilterItem(JalvaRel.PdExpert.Properties.Resources.Z21, true, 3, System.Windows.Media.Colors.Orange)
            };
            foreach (var item in _filter)
                item.PropertyChanged += i_PropertyChanged;

            filterList.ItemsSource = _filter;
            _shiftTimer.Tick += _shiftTimer_Tick;
        }

        public List<PdDefect> BaseRules
        {
            get { return _baseRules; }
        }

        private void _shiftTimer_Tick(object sender, EventArgs e)
        {
            _shiftTimer.Stop();
            DrawPrpd();
        }

        public int Shift
        {
            get
            {
                // The cast truncates. A device phase shift of 12.7 reads back as 12, while _shift
                // keeps 12.7 until the user sets a value.
                return (int)_shift;
            }
            set
            {
                _shift = value;
                OnPropertyChanged("Shift");
                // Stopping before starting restarts the 200 ms interval, so moving a slider
                // quickly triggers one redraw rather than many.
                _shiftTimer.Stop();
                _shiftTimer.Start();
            }
        }

        public double? Noise
        {
            get
            {
                return _noise;
            }
            set
            {
                _noise = value;
                OnPropertyChanged("Shift");
            }
        }

        private void i_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Passing through null raises two changes with different values, so bindings on Filter
            // re-read the array after a check box toggles. Assigning the same reference once might
            // not be seen as a change.
            var f = _filter;
            Filter = null;
            Filter = f;
        }


        /// <summary>
        /// Remains UNKNOWN until a Load succeeds, and is then passed to PdExpertSettings on each
        /// test.
        /// </summary>
        private GeneralEquipmentType _equipmentType = GeneralEquipmentType.UNKNOWN;
        private FilterItem[] _filter;

        public FilterItem[] Filter
        {
            get { return _filter; }
            set
            {
                _filter = value;
                OnPropertyChanged("Filter");
            }
        }

        private void this_Loaded(object sender, RoutedEventArgs e)
        {
            Load();
        }

        private PdDefect _defect;

        private void SetTitle()
        {
            // Binds the window title to the defect's Name, so renaming the defect updates the
            // title. With no defect the title is left unchanged.
            if (_defect != null)
                this.SetBinding(TitleProperty, new Binding("Name") { Source = _defect });
        }

        public PdDefect Defect
        {
            get
            {
                return _defect;
            }
            set
            {
                // Old results and indicators are cleared, because they belong to the previous
                // rule. DrawPrpd then redraws with the new rule's zones.
                _result.Clear();
                _defect = value;
                SetTitle();
                DrawPrpd();

                i_none.Visibility = Visibility.Collapsed;
                i_ok.Visibility = Visibility.Collapsed;
            }
        }

        private void Load()
        {
            try
            {

                var args = _pdDeviceLoader.Load(this);
                if (args == null)
                    return;
                _equipmentType = args.EquipmentType;
                _result.Clear();
                _device = args.PdDevice;
                _noise = null;
                // The current index is kept before ItemsSource is replaced, so a reload stays on
                // the same channel position; -1 becomes 0.
                int cInd = channelCombo.SelectedIndex;
                if (cInd < 0)
                    cInd = 0;
                // Channels are sorted by Number and labelled from 1, so Number 0 shows as "Channel
                // 1". DrawPrpd and test_Click use the selected index directly as the channel
                // number.
                channelCombo.ItemsSource = args.PdDevice
                    .Select(c => c.Number)
                    .OrderBy(n => n)
                    .Select(n => string.Format("{0} {1}", Properties.Resources.Channel, n + 1));
                channelCombo.SelectedIndex = cInd;
                // Set directly rather than through Shift, to avoid the timer. Because _shift
                // equals the device shift, SetPhaseShift applies an AdditionalShift of 0 until the
                // user changes it.
                _shift = _device.GetPhaseShift();
                OnPropertyChanged("Shift");
                DrawPrpd();
                if (_device.Matrix.Any(i => i.IsEnabled))
                {
                    // The longest MeasurementLenght is shown as a TimeSpan, for example 90 seconds
                    // as 00:01:30.
                    sumPrpd.Content = string.Format("{0} {1}", Properties.Resources.AvgPRPD, TimeSpan.FromSeconds(_device.Matrix.Max(i => i.MeasurementLenght)));
                    sumPrpd.Visibility = Visibility.Visible;
                }
                else
                    sumPrpd.Visibility = Visibility.Collapsed;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// An inherited rule takes its zones from the base defect but its PhaseShift from source.
        /// Zones 1 and 3 are added first as transparent areas. Zones 0 and 2 follow in red or blue
        /// at alpha 50. Each zone bound is moved by ShiftPhase.
        /// </summary>
        public List<PDArea> GetAreas(PdDefect source)
        {
            PdDefect def;
            if (source.IsInheritedRule)
            {
                def = source.GetBaseDefect(_baseRules);
            }
            else
                def = source;
            var result = new List<PDArea>();
            foreach (var zone in def.Zones.Where(z => z.Id == 1 || z.Id == 3))
            {
                result.Add(new PDArea()
                {
                    Color = OxyColors.Transparent,
                    From = zone.PhaseRange.From.ShiftPhase(source.PhaseShift),
                    To = zone.PhaseRange.To.ShiftPhase(source.PhaseShift)
                });
            }
            foreach (var zone in def.Zones.Where(z => z.Id == 0 || z.Id == 2))
            {
                result.Add(new PDArea()
                {
                    Color = zone.Id == 0 ?
                    OxyColor.FromArgb(50, 255, 0, 0) : OxyColor.FromArgb(50, 0, 0, 255),
                    From = zone.PhaseRange.From.ShiftPhase(source.PhaseShift),
                    To = zone.PhaseRange.To.ShiftPhase(source.PhaseShift)
                });
            }

            return result;
        }

        private void DrawPrpd()
        {
            try
            {
                // The chart is emptied first, so an early return on no selection leaves it blank
                // rather than showing the previous channel.
                prpd.ItemsSource = null;

                object itemsSource = null;
                if (channelCombo.SelectedIndex < 0)
                    return;
                SetPhaseShift();

                // Matrix mode needs both an enabled matrix entry and the sumPrpd box checked;
                // otherwise the raw pulses of the channel are drawn.
                if (_device.Matrix.Any(i => i.IsEnabled) && sumPrpd.IsChecked == true)
                {
                    prpd.Mode = PRPDMode.Matrix;
                    var m = _device.Matrix.FirstOrDefault(i => i.Channel == channelCombo.SelectedIndex);

                    if (m != null && _noise == null)
                    {
                        if (m.IsHf)
                        {
                            _noise = 0;
                            OnPropertyChanged("Noise");
                        }
                        else
                        {
                            _noise = -75;
                            OnPropertyChanged("Noise");
                        }
                    }
                    itemsSource = m;
                }
                else
                {
                    prpd.Mode = PRPDMode.Regular;
                    var ch = _device.FirstOrDefault(i => i.Number == channelCombo.SelectedIndex);
                    if (ch != null)
                    {
                        if (_noise == null)
                        {
                            if (ch.IsHF)
                            {
                                _noise = 0;
                                OnPropertyChanged("Noise");
                            }
                            else
                            {
                                _noise = -75;
                                OnPropertyChanged("Noise");
                            }
                        }
                        // Only pulses passing CanUsePulse are drawn. ToArray takes a snapshot for
                        // the chart.
                        itemsSource = ch.Where(p => p.CanUsePulse()).ToArray();
                    }
                }

                // The areas are only replaced when a defect is set; with no defect the previous
                // areas stay on the chart.
                if (_defect != null)
                {
                    prpd.Areas.Clear();
                    prpd.Areas.AddRange(GetAreas(_defect));
                }
                prpd.ItemsSource = itemsSource;

            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SetPhaseShift()
        {
            if (_device == null)
                return;
            // Worked example: a shift of 30 with a device shift of 10 gives every pulse and matrix
            // entry an AdditionalShift of 20.
            foreach (var p in _device.SelectMany(pc => pc))
                p.AdditionalShift = _shift - _device.GetPhaseShift();
            if (_device.Matrix != null)
                foreach (var m in _device.Matrix)
                    m.AdditionalShift = _shift - _device.GetPhaseShift();
        }

        private void channelCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The noise default depends on the channel type, so it is cleared and DrawPrpd
            // computes it again for the new channel.
            _noise = null;
            DrawPrpd();
        }

        private void select_Click(object sender, RoutedEventArgs e)
        {
            Load();
        }

        private void test_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The indicators and results are cleared before the preconditions are checked, so
                // a missing defect or device leaves the window in a neutral state.
                i_none.Visibility = Visibility.Collapsed;
                i_ok.Visibility = Visibility.Collapsed;
                _result.Clear();
                var channel = (uint)channelCombo.SelectedIndex;
                if (_defect == null || _device == null)
                    return;

                var settings = new PdExpertSettings()
                {
                    CurrentEquipmentType = _equipmentType
                };


                // The base defect of an inherited rule is analysed alongside it, but only when
                // GetBaseDefect finds one.
                settings.Defects.Add(_defect);
                PdDefect additional;
                if (_defect.IsInheritedRule)
                {
                    additional = _defect.GetBaseDefect(_baseRules);
                    if (additional != null)
                        settings.Defects.Add(additional);
                }

                // Restricting EnabledChannels to the selected channel limits the analysis to that
                // channel.
                var pdExpert = new JalvaRel.PdExpert.PdExpert()
                {
                    EnabledChannels = new[] { channel }
                };
                if (_device.Matrix.Any(i => i.IsEnabled) && sumPrpd.IsChecked == true)
                    pdExpert.Mode = ProcessingMode.Matrix;

                // The user noise level, which may still be null, is written into every channel and
                // every matrix entry before Analize runs.
                foreach (var i in _device)
                    i.NoiseLevelUser = Noise;
                if (_device.Matrix != null)
                    foreach (var m in _device.Matrix)
                        m.NoiseLevelUser = Noise;

                var res = pdExpert.Analize(_device, settings);
                List<PDDomain> pds;
                res.Groups.TryGetValue((int)channel, out pds);
                if (pds != null)
                    for (int i = 0; i < pds.Count; i++)
                    {
                        // Tag numbers the groups from 0; ListIndexGroupConverter displays them
                        // from 1.
                        pds[i].Tag = i;
                        _result.Add(pds[i]);
                    }

                // A description for this channel counts as a found defect unless its Defect.Id is
                // int.MaxValue. i_ok shows on a match, i_none when there is none.
                if (res.GetResultDescription(true).Where(d => d.Channel == channel && d.Defect.Id != int.MaxValue).ToArray().Length > 0)
                {
                    i_none.Visibility = Visibility.Collapsed;
                    i_ok.Visibility = Visibility.Visible;
                }
                else
                {
                    i_none.Visibility = Visibility.Visible;
                    i_ok.Visibility = Visibility.Collapsed;
                }
                // Redrawn after analysis so the chart reflects the current zones and shift.
                DrawPrpd();
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void sumPrpd_Checked(object sender, RoutedEventArgs e)
        {
            DrawPrpd();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Turns any IConvertible into a group label numbered from 1: Tag 0 becomes the PDS_Group text
    /// followed by 1. Values that are not convertible yield null. The converter is one-way, since
    /// ConvertBack always throws.
    /// </summary>
    internal sealed class ListIndexGroupConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var i = value as IConvertible;
            if (i == null)
                return null;
            return string.Format("{0} {1}", Properties.Resources.PDS_Group, (i.ToInt32(culture) + 1));
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// The value returned by IPdDeviceLoader.Load: the device to test plus the equipment type
    /// handed to the analysis settings.
    /// </summary>
    public class PdDeviceLoaderArgs
    {
        public IPdDevice<IComplexPulse> PdDevice { get; set; }

        public GeneralEquipmentType EquipmentType { get; set; }
    }
}
