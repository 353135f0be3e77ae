/*
 * Shows a frequency analysis of a list of measurements in a window with four views: a 3D plot of
 * the values of each bin over time for one channel, a power-over-time line plot, and two PRPD
 * views, one for the selected band over the selected time range and one for a single measurement,
 * each with a PD expert diagnosis label. Changing the type or source combo runs PrepareData on a
 * worker thread behind a modal progress dialog. Init then fills the channel combo, and choosing a
 * channel runs SelectChannel, which feeds the 3D plot and sliders and starts ShowSingle and
 * GetFullPower. A band selected in the 3D plot starts ReloadAsync, which joins pulses across
 * measurements, filters them by band and recomputes band power. Slider changes go through one 150
 * ms debounce timer that shares the _reason field, and devices are loaded through a static memory
 * cache that every window shares and that is flushed on close.
 */
using JalvaRel.CommonControlos;
using JalvaRel.CommonObjects;
using JalvaRel.Data;
using JalvaRel.IO;
using JalvaRel.PdExpert;
using JalvaRel.Plugins.Vmd;
using JalvaRel.Server.Diagnostic.Charts;
using JalvaRel.Server.Diagnostic.Tools;
using JalvaRel.Server.Diagnostic.Tools.C3D;
using Privilix.Portable.DataModel;
using Privilix.Portable.Properties;
using Privilix.Portable.Reporting;
using Microsoft.Win32;
using netExtensionLib.net4.Cache;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using TORROZO.Conversion;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace Privilix.Portable.Control3D
{
    /// <summary>
    /// Логика взаимодействия для FreqAnalysisWindow.xaml
    /// </summary>
    public partial class FreqAnalysisWindow : Window
    {
        /// <summary>
        /// Holds the time bounds. Init binds it to brd, and its selected range limits
        /// EnumerateData, MeasuresInRange and ReloadAsync.
        /// </summary>
        private readonly FreqAnalysisParams _parameters = new FreqAnalysisParams();
        /// <summary>
        /// Debounce timer. StartRedraw restarts it, so only the last slider change within 150 ms
        /// reaches _redrawDelayTimer_Tick.
        /// </summary>
        private readonly DispatcherTimer _redrawDelayTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        /// <summary>
        /// Current analysis. ResetAsync replaces it from a worker thread and then runs Init on the
        /// dispatcher.
        /// </summary>
        private FreqAnalysis _result;
        /// <summary>
        /// Cleared while SelectChannel writes the time bounds, so timeSlider_ValueChanged does not
        /// queue a Time redraw that would call SelectChannel again.
        /// </summary>
        private bool _canChangeTime = true;
        /// <summary>
        /// Cleared while SelectChannel sets the slider limits, so t1Slider and ampSlider events
        /// raised by those writes queue no redraw.
        /// </summary>
        private bool _canChangeT1Amp = true;
        private readonly List<MeasureInfo> _measures;
        /// <summary>
        /// Stays false until the constructor has copied the stored interpolation into the slider,
        /// so that assignment does not start a redraw.
        /// </summary>
        bool _canInterpolate;
        private readonly PdExpertSettings _pdExpertSettings;
        /// <summary>
        /// Shared flag. The progress dialog's Abort handler sets it, and PrepareData checks it
        /// before each measurement.
        /// </summary>
        private readonly StrWrap<bool> _isAborted = new StrWrap<bool>(false);
        /// <summary>
        /// Dialog of the reset in progress. The finally block of ResetAsync closes it and sets it
        /// to null.
        /// </summary>
        ProgressWindow _progress;
        private readonly object _lock = new object();
        /// <summary>
        /// Set while ReloadAsync runs. Filter events that arrive meanwhile are dropped, both in
        /// plot3d_FilterChanged and inside ReloadAsync.
        /// </summary>
        bool _isReloading;
        /// <summary>
        /// Power series now shown. It is kept so SyncPower can detach its MouseDown handler before
        /// replacing it, and lineSeries_MouseDown reads its points.
        /// </summary>
        private FilteredLine lineSeries;
        /// <summary>
        /// Static, so every window shares it. Entries are keyed by measurement file name and filled
        /// by LoadPdDevice.
        /// </summary>
        static MemoryCacheManader cache = new MemoryCacheManader(128, 20, 30);

        /// <summary>
        /// Result may be an analysis that has already been computed. Init shows it, and a recompute
        /// happens only when the user picks another type or source.
        /// </summary>
        public FreqAnalysisWindow(FreqAnalysis result, List<MeasureInfo> measures)
        {
            InitializeComponent();

            PdExpert.SetDefaultName();
            plot.SetCustomController();
            _measures = measures;
            _result = result;

            typeCombo.ItemsSource = Enum.GetValues(typeof(FreqAnalysisType));
            sourceCombo.ItemsSource = Enum.GetValues(typeof(FreqAnalysisSource));

            PdSettingsManager.Configure();

            //Встроенный источник параметров из файла
            PdExpertFileResultProvider provider = new PdExpertFileResultProvider();
            _pdExpertSettings = provider.GetSettings();
            // The equipment type comes from the parent of the first measurement that has one. If
            // no measurement has a parent, the settings keep their own value.
            if (measures.Count > 0)
            {
                var folder = measures.Where(m => m.Parent != null).Select(m => m.Parent).FirstOrDefault();
                if (folder != null)
                {
                    _pdExpertSettings.CurrentEquipmentType = folder.GetEquipmentType();
                }
            }
            // The interpolation is applied to both plot and slider before _canInterpolate is set,
            // so restoring it does not queue a redraw.
            plot3d.Interpolation = Settings.Default.Interpolation;
            interpolate.Value = Settings.Default.Interpolation;
            _canInterpolate = true;

            Init();
        }

        /// <summary>
        /// Starts a recompute only when there is no result or the type or source differs. Init sets
        /// the combos to the current result's own values, so the selection events it raises fall
        /// through here. ShowDialog blocks this handler until ResetAsync's finally closes the
        /// dialog.
        /// </summary>
        private void Reset(FreqAnalysisType type, FreqAnalysisSource source)
        {
            if (_result == null || _result.Type != type || _result.Source != source)
            {
                // A dialog left over from an earlier reset is closed before a new one is made.
                if (_progress != null) _progress.Close();
                _progress = new ProgressWindow { Owner = this };
                _isAborted.Value = false;
                // The handler captures the shared flag wrapper, so the worker sees the abort
                // through the same object.
                _progress.Abort += (sender, e) => _isAborted.Value = true;
                Task.Factory.StartNew(ResetAsync, new Tuple<FreqAnalysisType, FreqAnalysisSource>(type, source));
                IsEnabled = false;
                _progress.ShowDialog();
            }
        }

        /// <summary>
        /// Runs on a worker thread. A null result, returned on abort or on empty input, keeps the
        /// old _result, and the window is re-enabled either way.
        /// </summary>
        void ResetAsync(object state)
        {
            try
            {
                // Forces a collection and waits for finalizers before the large load starts.
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
                var s = state as Tuple<FreqAnalysisType, FreqAnalysisSource>;
                if (s == null) return;
                var result = PrepareData(_measures, _isAborted, _progress, s.Item1, s.Item2);
                if (result != null)
                {
                    // Assigned on the worker thread. Init, which touches controls, is marshalled
                    // to the UI thread.
                    _result = result;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Init();
                    }));
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, Privilix.Portable.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on success, abort and error alike, so the window is always re-enabled and
                // the dialog closed.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    IsEnabled = true;
                    _progress.Close();
                    _progress = null;
                }));
            }
        }

        /// <summary>
        /// Appends the decoded device of each measurement to a new FreqAnalysis in parallel. An
        /// exception for one item skips only that item. Returns null when the list is empty or the
        /// user aborted, even if some items were already appended.
        /// </summary>
        public static FreqAnalysis PrepareData(List<MeasureInfo> items, StrWrap<bool> isAborted, ProgressWindow progress, 
                                               FreqAnalysisType type, FreqAnalysisSource source)
        {
            FreqAnalysis result = new FreqAnalysis(type, source);
            if (items.Count == 0) return null;

            int counter = 0;

            System.Threading.Tasks.Parallel.ForEach(items, (i) =>
            {
                try
                {
                    // Checked once per item. Items that have already started still finish.
                    if (isAborted.Value == true) return;
                    var pdDevice = LoadPdDevice(i);
                    // LoadPdDevice gives null when a file lacks a header or pulse blocks. Such a
                    // measurement adds nothing and does not advance the progress.
                    if (pdDevice == null) return;
                    result.Append(pdDevice, i.Time);
                    // Percentage of items done. With 4 items and counter 0, this gives (0+1)/4*100
                    // = 25.
                    progress.Progress = (counter + 1) / (double)items.Count * 100d;
                    counter++;
                }
                catch 
                {
                    
                }
            });

            if (isAborted.Value == true) return null;
            return result;
        }

        /// <summary>
        /// Refreshes every control from _result. The channel combo is first cleared and then set
        /// again, so a SelectionChanged event fires even when the channel stays the same, and
        /// SelectChannel reruns against the new result. The null selection is ignored by
        /// cCombo_SelectionChanged.
        /// </summary>
        private void Init()
        {
            try
            {
                cCombo.SelectedItem = null;                
                typeCombo.SelectedItem = _result.Type;
                sourceCombo.SelectedItem = _result.Source;

                // Y values are bin positions. ConvertBack turns them into the analysis units, and
                // the label is rounded to a whole number.
                plot3d.StringFormatY = d => Math.Round(_result.ConvertBack(d)).ToString();
                // X values are DateTime ticks, because EnumerateData stores Time.Ticks as Period.
                // The label shows date and time on two lines.
                plot3d.StringFormatX = d =>
                {
                    DateTime t = new DateTime((long)d);
                    return string.Format("{0}{1}{2}", t.ToShortDateString(), Environment.NewLine, t.ToShortTimeString());
                };

                plot3d.StringFormatZ = d => Math.Round(d, 3).ToString();
                int[] chs = _result.Result.Select(r => r.Key).ToArray();
                // With no channels, the combo, DataContext and timer are left as they were and the
                // plot gets no data.
                if (chs.Length == 0)
                    return;
                cCombo.ItemsSource = chs;
                // Keeps the previously chosen channel if the new result has it, otherwise falls
                // back to the first key.
                if (!chs.Contains(SelectedChannel))
                    SelectedChannel = chs[0];

                cCombo.SelectedItem = SelectedChannel;

                brd.DataContext = _parameters;
                // Removed before adding, so repeated Init calls leave exactly one Tick handler.
                _redrawDelayTimer.Tick -= _redrawDelayTimer_Tick;
                _redrawDelayTimer.Tick += _redrawDelayTimer_Tick;

                prpdSum.CrossPulseSelection = null;
                prpd.CrossPulseSelection = null;

                // Empty arrays, not null, so the ItemsSourceChanged handlers start PdExpertAsync,
                // which ends at once because there is no first pulse and then hides the progress
                // marks.
                prpdSum.ItemsSource = new IComplexPulse[0];
                prpd.ItemsSource = new IComplexPulse[0];
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Lazily turns each in-range time row into points: Period is the ticks, Phase is the bin
        /// index (which the rest of the code treats as the plot's Y axis), and Amp is the value.
        /// Two rows of 3 values give 6 points with Phase 0, 1, 2 each.
        /// </summary>
        IEnumerable<Plot3DInput> EnumerateData(FreqAnalysisResultCollection data)
        {
            foreach (var i in data.Items)
            {
                // Both bounds are inclusive. Rows outside the selected range are skipped.
                if (i.Time < _parameters.MinTimeSelected || i.Time > _parameters.MaxTimeSelected)
                    continue;

                for (int j = 0; j < i.Values.Length; j++)
                {
                    yield return new Plot3DInput { Amp = i.Values[j], Period = i.Time.Ticks, Phase = j };
                }
            }
        }

        /// <summary>
        /// Survives Init calls, so a reload keeps the same channel when it still exists.
        /// </summary>
        int SelectedChannel { get; set; }

        private void cCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Null while Init clears the combo before it sets the channel again.
            if (cCombo.SelectedItem == null) return;
            SelectedChannel = (int)cCombo.SelectedItem;
            SelectChannel(SelectedChannel, true);
        }

        /// <summary>
        /// Runs with resetTime true when the channel changes, which resets the time range to all of
        /// the channel's data. It runs with false from a Time redraw, which keeps the user's range.
        /// After the plot is filled, the sliders are reset to the plot's bounds and the single PRPD
        /// and power plot are refreshed in the background.
        /// </summary>
        private async void SelectChannel(int channel, bool resetTime)
        {
            if (!_result.Result.ContainsKey(channel))
                return;

            if (resetTime)
            {
                try
                {
                    _canChangeTime = false;
                    _parameters.MinTime = _result.Result[channel].Items.Min(i => i.Time);
                    _parameters.MaxTime = _result.Result[channel].Items.Max(i => i.Time);
                    _parameters.MinTimeSelected = _parameters.MinTime;
                    _parameters.MaxTimeSelected = _parameters.MaxTime;
                }
                finally
                {
                    _canChangeTime = true;
                }
            }

            // Awaited so that MinY, MaxY, MinZ and MaxZ reflect the new data before the sliders
            // copy them.
            await plot3d.Append(EnumerateData(_result.Result[channel]));
            try
            {
                _canChangeT1Amp = false;
                t1Slider.Minimum = plot3d.MinY;
                t1Slider.Maximum = plot3d.MaxY;
                t1Slider.LowerValue = t1Slider.Minimum;
                t1Slider.UpperValue = t1Slider.Maximum;

                ampSlider.Minimum = plot3d.MinZ;
                ampSlider.Maximum = plot3d.MaxZ;
                ampSlider.LowerValue = ampSlider.Minimum;
                ampSlider.UpperValue = ampSlider.Maximum;
            }
            finally
            {
                _canChangeT1Amp = true;
            }

            // Set to null, so the handler only hides the label and starts no analysis. The next
            // ReloadAsync refills it.
            prpdSum.ItemsSource = null;
            // The newest measurement inside the selected time range is shown in the single PRPD.
            var m = MeasuresInRange().OrderByDescending(m1 => m1.Time).FirstOrDefault();
            if (m != null) Task.Factory.StartNew(ShowSingle, m);
            // Power is computed over all the channel's rows, not only those in the time range.
            Task.Factory.StartNew(GetFullPower);
        }

        /// <summary>
        /// Builds one point per row. For Apparent it is the sum of the values, otherwise the
        /// largest value: values {1, 4, 2} give 7 or 4. The list is handed to SyncPower on the UI
        /// thread. Errors leave the plot as it was.
        /// </summary>
        void GetFullPower()
        {
            try
            {
                if (!_result.Result.ContainsKey(SelectedChannel)) return;
                List<KeyValuePair<DateTime, double>> result;
                if (_result.Source == FreqAnalysisSource.Apparent)
                    result = _result.Result[SelectedChannel].Items.Select(i => new KeyValuePair<DateTime, double>(i.Time, i.Values.Sum())).ToList();
                else result = _result.Result[SelectedChannel].Items.Select(i => new KeyValuePair<DateTime, double>(i.Time, i.Values.Max())).ToList();
                Dispatcher.BeginInvoke(new Action<List<KeyValuePair<DateTime, double>>>(SyncPower), result);
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// Only a Y (band) filter shows the busy indicator, since only that path runs the long join
        /// in ReloadAsync.
        /// </summary>
        private void plot3d_FilterChanged(object sender, FilterChangedEventArgs e)
        {
            if (_isReloading) return;
            //Запуск анализа выделенной области
            if (e.Type == FilterChangedEventArgs.FilterType.YFilter)
                indicator.IsBusy = true;
            Task.Factory.StartNew(ReloadAsync, e);
        }

        /// <summary>
        /// Inclusive on both ends, the same test EnumerateData uses.
        /// </summary>
        IEnumerable<MeasureInfo> MeasuresInRange()
        {
            return _measures.Where(m => m.Time >= _parameters.MinTimeSelected && m.Time <= _parameters.MaxTimeSelected);
        }

        /// <summary>
        /// Runs on a worker thread in two parts. First the measurement nearest the filter's time
        /// position is loaded and shown in the single PRPD, with a red line on the power plot.
        /// Then, for a band filter only, the pulses of all in-range measurements are joined, band
        /// power is computed for each row, and the band's pulses go to the summed PRPD.
        /// </summary>
        void ReloadAsync(object state)
        {
            try
            {
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();

                // Checked again here, since the check in plot3d_FilterChanged runs on the UI
                // thread before this task starts.
                if (_isReloading) return;
                _isReloading = true;
                var args = state as FilterChangedEventArgs;
                if (args == null) return;

                {
                    //Грузим прибор для CrossSelection PRPD
                    var time = JalvaRel.Server.Diagnostic.Tools.C3D.Plot3DControl.Scale(args.Time, 0, 1, plot3d.MinX, plot3d.MaxX);
                    // The nearest measurement is picked by absolute tick distance to the time
                    // scaled from the filter's 0..1 position into MinX..MaxX. On a tie, OrderBy
                    // keeps the earlier one in list order.
                    var m = _measures.Select(m1 => new z<MeasureInfo, double>(m1, Math.Abs(time - m1.Time.Ticks))).OrderBy(i => i.D).FirstOrDefault();
                    if (m != null)
                    {
                        var pdDevice = LoadPdDevice(m.M);
                        if (pdDevice != null)
                        {
                            // Only an enabled channel whose number matches the selection is used.
                            // Otherwise the single PRPD is left unchanged.
                            var channel = pdDevice.FirstOrDefault(d => d.IsEnabled && d.Number == SelectedChannel);
                            if (channel != null)
                            {
                                Dispatcher.BeginInvoke(new Action<PdChannel<IComplexPulse>, MeasureInfo>((c, mes) =>
                                {
                                    try
                                    {
                                        var pulses = GetFilteredPulses(args, c);
                                        // In-band pulses become the items. Usable pulses outside
                                        // the band go to CrossPulseSelection.
                                        prpd.CrossPulseSelection = c.Where(i => ComplexPulseTools.CanUsePulse(i)).Except(pulses).ToArray();
                                        prpd.ItemsSource = pulses;
                                        prpd.Text = string.Format("{0} ({1})", Privilix.Portable.Properties.Resources.SelectedPRPD, mes.Time.ToString());
                                        // The power plot has no model until SyncPower has run
                                        // once.
                                        if (plot.Model == null) return;
                                        plot.Model.Annotations.Clear();
                                        var lineAnn = new LineAnnotation
                                        {
                                            Layer = AnnotationLayer.BelowAxes,
                                            Color = OxyColors.Red,
                                            Type = LineAnnotationType.Vertical,
                                            X = DateTimeAxis.ToDouble(mes.Time),
                                        };
                                        plot.Model.Annotations.Add(lineAnn);
                                        plot.InvalidatePlot(true);
                                    }
                                    catch
                                    {
                                    }
                                }), channel, m.M);
                            }
                        }
                    }
                }

                //Контекстная фильтрация
                if (args.Type == FilterChangedEventArgs.FilterType.YFilter)
                {
                    // Every channel number except the selected one, so the join merges pulses of
                    // that channel only.
                    var ignore = _result.Result.Select(i => i.Key).Where(i => i != SelectedChannel).ToArray();
                    var filteredMeasures = _measures.Where(m => m.Time >= _parameters.MinTimeSelected && m.Time <= _parameters.MaxTimeSelected).ToArray();
                    if (filteredMeasures.Length == 0) return;
                    // Loaded with LoadDirect, not through the cache, so the collection that the
                    // other measurements are joined into is a new instance rather than one the
                    // cache hands out.
                    var pulses = LoadDirect(filteredMeasures[0]) as PdChannelCollection<IComplexPulse>;
                    if (pulses == null) return;
                    // Measurements with the same time as the first are left out, because the first
                    // is already in pulses. The lock serializes Join across the parallel workers.
                    System.Threading.Tasks.Parallel.ForEach(filteredMeasures.Where(i => i.Time != filteredMeasures[0].Time), (m) =>
                    {
                        try
                        {
                            var pdDevice = LoadPdDevice(m);
                            if (pdDevice == null) return;
                            lock (pulses)
                            {
                                pulses.Join(pdDevice, true, false, ignore);
                            }
                        }
                        catch
                        {

                        }
                    });

                    // The band width in Y (bin) units. With MinY 0, MaxY 200 and args.Width 0.1,
                    // the width is 20.
                    var width = (plot3d.MaxY - plot3d.MinY) * args.Width;
                    // Value is inverted before scaling, so the band centre is measured from the
                    // other end of the Y range.
                    var freq = JalvaRel.Server.Diagnostic.Tools.C3D.Plot3DControl.Scale(1 - args.Value, 0, 1, plot3d.MinY, plot3d.MaxY);

                    if (!pulses.ContainsKey(SelectedChannel)) return;
                    var channel = pulses[SelectedChannel];

                    List<KeyValuePair<DateTime, double>> power = new List<KeyValuePair<DateTime, double>>();
                    double p = 0;

                    IComplexPulse[] filtered = null;


                    //Для всех результатов, что входят в фильтр по времени
                    foreach (var res in _result.Result[SelectedChannel].Items.Where(m => m.Time >= _parameters.MinTimeSelected && m.Time <= _parameters.MaxTimeSelected))
                    {
                        // Apparent takes the largest bin in the band, starting from
                        // double.MinValue, so a band with no valid bin yields MinValue. Other
                        // sources sum the bins from 0.
                        p = 0;
                        if (_result.Source == FreqAnalysisSource.Apparent)
                            p = double.MinValue;

                        //Суммарная мощность в полосе
                        for (double x = freq - width / 2; x < freq + width / 2; x++)
                        {
                            if (x < 0 || x >= res.Values.Length)
                                continue;
                            if (_result.Source == FreqAnalysisSource.Apparent)
                                p = Math.Max(res.Values[(int)x], p);
                            else
                                p += res.Values[(int)x];
                        }
                        power.Add(new KeyValuePair<DateTime, double>(res.Time, p));
                    }

                    //Длина импульса в М2
                    width = _result.ConvertBack(width);
                    freq = _result.ConvertBack(freq);

                    //Фильтруем
                    filtered = FreqTools.Filter(channel, width, freq, _result.TimeSelector).ToArray();
                    // Usable pulses that fall outside the band, shown as the cross selection.
                    var excluded = channel.Where(c => ComplexPulseTools.CanUsePulse(c)).Except(filtered).ToArray();

                    Dispatcher.BeginInvoke(new Action<IComplexPulse[], IComplexPulse[]>((pls, exc) =>
                    {
                        prpdSum.CrossPulseSelection = exc;
                        prpdSum.ItemsSource = pls;
                    }), filtered, excluded);
                    // Background priority, so the rebuild of the power plot runs after the PRPD
                    // update posted just before it.
                    Dispatcher.BeginInvoke(new Action<List<KeyValuePair<DateTime, double>>>(SyncPower), DispatcherPriority.Background, power);
                }
            }
            catch(Exception exx)
            {
                MessageBox.Show(exx.Message, Privilix.Portable.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Reached after every early return inside try as well, so later filter events are
                // not blocked forever.
                _isReloading = false;
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    indicator.IsBusy = false;
                }));
            }
        }

        /// <summary>
        /// The same band computation as ReloadAsync (width from args.Width, centre from 1 -
        /// args.Value, both converted back) applied to one channel. ReloadAsync and ShowSingle both
        /// use it for the single PRPD.
        /// </summary>
        private IComplexPulse[] GetFilteredPulses(FilterChangedEventArgs args, PdChannel<IComplexPulse> c)
        {
            var width = (plot3d.MaxY - plot3d.MinY) * args.Width;
            var freq = JalvaRel.Server.Diagnostic.Tools.C3D.Plot3DControl.Scale(1 - args.Value, 0, 1, plot3d.MinY, plot3d.MaxY);
            width = _result.ConvertBack(width);
            freq = _result.ConvertBack(freq);
            return FreqTools.Filter(c, width, freq, _result.TimeSelector).ToArray();
        }

        /// <summary>
        /// Builds a new plot model on every call, so annotations from earlier clicks are dropped.
        /// The old series' MouseDown handler is detached before the new series takes its place in
        /// lineSeries.
        /// </summary>
        void SyncPower(List<KeyValuePair<DateTime, double>> power)
        {
            try
            {
                var model = new PlotModel();
                model.Background = OxyColors.Transparent;
                model.PlotAreaBackground = OxyColors.White;
                model.IsLegendVisible = false;
                model.PlotAreaBorderColor = OxyColors.Gray;

                var xAx = new CustomDateTimeAxis();
                xAx.MajorGridlineStyle = OxyPlot.LineStyle.None;
                xAx.MinorGridlineStyle = OxyPlot.LineStyle.None;
                xAx.MajorGridlineColor = OxyColor.FromArgb(40, 0, 0, 139);
                xAx.Position = OxyPlot.Axes.AxisPosition.Top;
                xAx.AxisTitleDistance = 0;
                xAx.TextColor = OxyColors.Blue;
                xAx.TickStyle = TickStyle.Outside;
                xAx.FontSize = 9;
                model.Axes.Add(xAx);

                var yAx = new OxyPlot.Axes.LinearAxis();
                yAx.MajorGridlineStyle = OxyPlot.LineStyle.None;
                yAx.MinorGridlineStyle = OxyPlot.LineStyle.None;
                yAx.MinorGridlineColor = OxyColor.FromArgb(40, 0, 0, 139);
                yAx.MajorGridlineColor = OxyColor.FromArgb(40, 0, 0, 139);
                yAx.TextColor = OxyColors.Red;
                yAx.TickStyle = TickStyle.Outside;
                model.Axes.Add(yAx);

                if (lineSeries != null)
                {
                    lineSeries.MouseDown -= lineSeries_MouseDown;
                }
                lineSeries = new FilteredLine(OxyColors.DodgerBlue);

                lineSeries.MouseDown += lineSeries_MouseDown;
                var ser = new ScatterSeries { MarkerSize = 3, MarkerFill = OxyColors.DodgerBlue, MarkerType = MarkerType.Circle, BinSize = 3 };
                lineSeries.Title = JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Pdi;
                lineSeries.TrackerFormatString = "{0}\n" + Privilix.Portable.Properties.Resources.Time + ": {2}\n{3}: {4:0.00}";
                // Fills lineSeries with the time as X and the power as Y.
                // Settings.Default.StepChange is passed to the enumerator.
                new PointEnumerator<KeyValuePair<DateTime, double>>(p => p.Key, p => p.Value).Enumerate(
                    power, lineSeries, null, Settings.Default.StepChange);

                model.Series.Add(lineSeries);
                model.Series.Add(ser);
                plot.Model = model;
            }
            catch
            {
            }

        }

        /// <summary>
        /// A left click on a power point finds the measurement nearest in time to that point, marks
        /// it with a red vertical line and shows it in the single PRPD in the background. Any error
        /// is ignored.
        /// </summary>
        private void lineSeries_MouseDown(object sender, OxyMouseDownEventArgs e)
        {
            try
            {
                if (e.ChangedButton != OxyMouseButton.Left) return;
                // The hit index can be fractional, so it is rounded. A negative index means no
                // point and is ignored.
                var index = (int)Math.Round(e.HitTestResult.Index);
                if (index < 0) return;
                var point = lineSeries.Points[index];
                var dt = DateTimeAxis.ToDateTime(point.X);
                plot.Model.Annotations.Clear();
                var lineAnn = new LineAnnotation
                {
                    Layer = AnnotationLayer.BelowAxes,
                    Color = OxyColors.Red,
                    Type = LineAnnotationType.Vertical,
                    X = point.X,
                };
                // Null only when there are no measurements. The old line is already cleared by
                // then, and no new one is added.
                var ma = _measures.Select(m => new z<MeasureInfo, long>(m, Math.Abs(dt.Ticks - m.Time.Ticks))).OrderBy(i => i.D).FirstOrDefault();
                if (ma == null)
                    return;
                plot.Model.Annotations.Add(lineAnn);
                plot.InvalidatePlot(true);
                Task.Factory.StartNew(ShowSingle, ma.M);
                e.Handled = true;
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// Runs on a worker thread. It loads the measurement through the cache and stops if the
        /// device is not a PdChannelCollection or lacks the selected channel. On the UI thread it
        /// filters by the 3D plot's current band and moves the plot's X selection to the
        /// measurement's time.
        /// </summary>
        void ShowSingle(object state)
        {
            try
            {
                var m = state as MeasureInfo;
                if (m == null) return;
                var pdDevice = LoadPdDevice(m) as PdChannelCollection<IComplexPulse>;
                if (pdDevice == null || !pdDevice.ContainsKey(SelectedChannel)) return;
                Dispatcher.BeginInvoke(new Action<PdChannel<IComplexPulse>, MeasureInfo>((c, mes) =>
                {
                    try
                    {
                        var pulses = GetFilteredPulses(plot3d.FilterArgs, c);
                        prpd.CrossPulseSelection = c.Where(i => ComplexPulseTools.CanUsePulse(i)).Except(pulses);
                        prpd.ItemsSource = pulses;
                        prpd.Text = string.Format("{0} ({1})", Privilix.Portable.Properties.Resources.SelectedPRPD, mes.Time.ToString());
                        plot3d.SetSelectionX(mes.Time.Ticks);
                    }
                    catch { }
                }), pdDevice[SelectedChannel], m);
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// GetTotalMemory returns bytes, and dividing by 1048576 gives whole MiB. Above 800 MiB
        /// only existing cache entries are reused, and misses are loaded without being stored.
        /// Otherwise misses are stored for 10 minutes. Because of integer division, 800.9 MiB
        /// counts as 800 and still caches.
        /// </summary>
        public static IPdDevice<IComplexPulse> LoadPdDevice(MeasureInfo i)
        {
            if (GC.GetTotalMemory(false) / 1048576 > 800)
            {
                var d = cache.Get(i.FileName) as IPdDevice<IComplexPulse>;
                if (d == null) return LoadDirect(i);
                return d;
            }
            return cache.GetOrAddGet(i.FileName, TimeSpan.FromMinutes(10), true, () =>
            {
                return LoadDirect(i);
            });
        }

        /// <summary>
        /// The header is the block of type 0, and pulse blocks use the type from
        /// PulseBlockTypeHelper. If either is missing, null is returned. Decoding uses the handler
        /// for the device type of the measurement's parent, so Parent must be set.
        /// </summary>
        private static IPdDevice<IComplexPulse> LoadDirect(MeasureInfo i)
        {
            DeviceMeasurement passport = DeviceMeasurement.LoadUnlocked(i);
            PulseBlockTypes types = PulseBlockTypeHelper.GetPulseBlockTypes(i);
            var header = passport.Blocks.FirstOrDefault(b => b.Type == 0);
            var pulses = passport.Blocks.Where(b => b.Type == types.Pulse).Select(b => b.GetData()).ToList();
            if (header == null || pulses.Count == 0) return null;
            return DefaultHandlers.Items.GetSignals(i.Parent.ParentDevice.Type, header.GetData(), pulses, null, null, null, null);
        }

        /// <summary>
        /// The cache is static, so flushing it on close also empties it for any other open window.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Privilix.Portable.Properties.Settings.Default.Interpolation = plot3d.Interpolation;
            ClearCache();
        }

        /// <summary>
        /// Empties the shared cache and forces a collection. Failures are ignored.
        /// </summary>
        public static void ClearCache()
        {
            try
            {
                cache.Flush();
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
            }
            catch
            {
            }
        }

        #region Перерисовка

        /// <summary>
        /// Stops the timer first, so each burst of changes causes one redraw. Only the reason from
        /// the most recent StartRedraw is handled.
        /// </summary>
        async void _redrawDelayTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                _redrawDelayTimer.Stop();
                switch (_reason)
                {
                    case RedrawReason.Interpolate:
                        plot3d.Interpolation = (float)interpolate.Value;
                        await plot3d.Reset();
                        break;
                    case RedrawReason.Amp:
                        plot3d.MinZ = ampSlider.LowerValue;
                        plot3d.MaxZ = ampSlider.UpperValue;
                        await plot3d.Reset();
                        break;
                    case RedrawReason.Freq:
                        plot3d.MinY = t1Slider.LowerValue;
                        plot3d.MaxY = t1Slider.UpperValue;
                        await plot3d.Reset();
                        break;
                    case RedrawReason.Width:
                        plot3d.ResetAreaFilter();
                        break;
                    // Rebuilds the plot data for the new time range without resetting it, then
                    // re-applies the area filter.
                    case RedrawReason.Time:
                        SelectChannel(SelectedChannel, false);
                        plot3d.ResetAreaFilter();
                        break;
                }
            }
            catch { }
        }
        /// <summary>
        /// Names the slider or control whose change queued the redraw.
        /// </summary>
        public enum RedrawReason
        {
            Width,
            Time,
            Freq,
            Amp,
            Interpolate
        }

        RedrawReason _reason;
        /// <summary>
        /// Stop then Start restarts the 150 ms interval. Changes at 0, 100 and 200 ms give a single
        /// tick near 350 ms.
        /// </summary>
        private void StartRedraw(RedrawReason reason)
        {
            _reason = reason;
            _redrawDelayTimer.Stop();
            _redrawDelayTimer.Start();

        }

        #endregion

        /// <summary>
        /// The filter width is applied at once. Only the filter reset is debounced.
        /// </summary>
        private void widthSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                plot3d.FilterWidth = (sender as Slider).Value;
                StartRedraw(RedrawReason.Width);
            }
            catch
            {

            }
        }

        private void t1Slider_ValueChanged(object sender, EventArgs e)
        {
            if (_canChangeT1Amp)
                StartRedraw(RedrawReason.Freq);
        }

        private void ampSlider_ValueChanged(object sender, EventArgs e)
        {
            if (_canChangeT1Amp)
                StartRedraw(RedrawReason.Amp);
        }

        private void timeSlider_ValueChanged(object sender, EventArgs e)
        {
            if (_canChangeTime)
                StartRedraw(RedrawReason.Time);
        }

        /// <summary>
        /// Needs both combos set. Reset does nothing when the pair matches the current result.
        /// </summary>
        private void typeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (typeCombo.SelectedItem == null || sourceCombo.SelectedItem == null) return;
            Reset((FreqAnalysisType)typeCombo.SelectedItem, (FreqAnalysisSource)sourceCombo.SelectedItem);
        }

        private void sourceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (typeCombo.SelectedItem == null || sourceCombo.SelectedItem == null) return;
            Reset((FreqAnalysisType)typeCombo.SelectedItem, (FreqAnalysisSource)sourceCombo.SelectedItem);
        }

        /// <summary>
        /// Closing first makes a click reopen the popup even when it is already open.
        /// </summary>
        private void settings_Click(object sender, RoutedEventArgs e)
        {
            popup.IsOpen = false;
            popup.IsOpen = true;
        }

        /// <summary>
        /// Index 0 in the tuple sends the result to the summed PRPD label. A null source, set by
        /// SelectChannel, just hides the label.
        /// </summary>
        private void prpdSum_ItemsSourceChangedEvent(object sender, EventArgs e)
        {
            prpdSumLabel.Visibility = System.Windows.Visibility.Collapsed;
            var r = prpdSum.ItemsSource as IEnumerable<IComplexPulse>;
            if (r == null) return;
            Task.Factory.StartNew(PdExpertAsync, new Tuple<int, IEnumerable<IComplexPulse>>(0, r));
            prpdSumProgress.Visibility = Visibility.Visible;
        }

        private void prpd_ItemsSourceChangedEvent(object sender, EventArgs e)
        {
            prpdLabel.Visibility = System.Windows.Visibility.Collapsed;
            var r = prpd.ItemsSource as IEnumerable<IComplexPulse>;
            if (r == null) return;
            Task.Factory.StartNew(PdExpertAsync, new Tuple<int, IEnumerable<IComplexPulse>>(1, r));
            prpdProgress.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Diagnoses one pulse set in the background. The owner of the first pulse builds the
        /// domain, and of the descriptions found, the one with the lowest defect Id is shown. Item1
        /// chooses the label: 0 for the summed view, any other value for the single view. No
        /// description hides the label, and a severity other than the three listed keeps the
        /// previous colour.
        /// </summary>
        private void PdExpertAsync(object state)
        {
            try
            {
                var tuple = state as Tuple<int, IEnumerable<IComplexPulse>>;
                if (tuple == null)
                {
                    return;
                }
                var startPulse = tuple.Item2.FirstOrDefault();
                if (startPulse == null) return;
                PdExpert analizer = new PdExpert();
                PDDomain domain = new PDDomain(SelectedChannel, startPulse.Owner, tuple.Item2);
                domain.DefectDescription.AddRange(analizer.Analize(domain, _pdExpertSettings, false));
                PdExpertResult result = new PdExpertResult(_pdExpertSettings);
                result.AddDomain(0, domain);
                var description = result.GetResultDescription(true).OrderBy(i => i.Defect.Id).FirstOrDefault();
                Dispatcher.BeginInvoke(new Action<int, ResultDescription>((s, r) =>
                {
                    TextBlock l;
                    if (s == 0) l = prpdSumLabel;
                    else l = prpdLabel;

                    if (r == null)
                    {
                        l.Visibility = System.Windows.Visibility.Collapsed;
                        return;
                    }
                    l.Text = string.Format("{0} ({1})", r.Defect.Name, r.ReliabilityString);
                    switch (r.Defect.Severity)
                    {
                        case PdDefectSeverity.Normal:
                            l.Foreground = System.Windows.Media.Brushes.Green;
                            break;
                        case PdDefectSeverity.Doubtful:
                            l.Foreground = System.Windows.Media.Brushes.Orange;
                            break;
                        case PdDefectSeverity.Dangerous:
                            l.Foreground = System.Windows.Media.Brushes.Red;
                            break;
                    }
                    l.Visibility = System.Windows.Visibility.Visible;
                }), tuple.Item1, description);
            }
            catch
            {

            }
            finally
            {
                // Both progress marks are hidden here, whichever analysis has finished.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    prpdSumProgress.Visibility = Visibility.Collapsed;
                    prpdProgress.Visibility = Visibility.Collapsed;
                }));
            }
        }

        private void zoomIn_Click(object sender, RoutedEventArgs e)
        {
            // A negative step zooms in and a positive one zooms out.
            plot3d.Zoom(-0.1);
        }

        private void zoomOut_Click(object sender, RoutedEventArgs e)
        {
            plot3d.Zoom(0.1);
        }

        private void interpolate_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_canInterpolate)
                StartRedraw(RedrawReason.Interpolate);
        }

        /// <summary>
        /// On a double click, the pulse's TimeSelector value is placed in the converted Y range as
        /// a 0..1 fraction. It is inverted to match the 1 - Value used for the band centre, and the
        /// area filter is centred there.
        /// </summary>
        private void prpd_PulseSelected(object sender, PulseSelecterEventArgs e)
        {
            //Установка центральной частоты на прибор угла
            try
            {
                if (e.ClickCount > 1)
                {
                    var v = JalvaRel.Server.Diagnostic.Tools.C3D.Plot3DControl.Scale(_result.TimeSelector(e.Pulse),
                                   _result.ConvertBack(plot3d.MinY), _result.ConvertBack(plot3d.MaxY), 0, 1);
                    plot3d.ResetAreaFilter(1 - v);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
