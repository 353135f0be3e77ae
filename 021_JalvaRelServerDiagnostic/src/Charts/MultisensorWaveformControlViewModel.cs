/*
 * Builds a diagnostic comparison of pulse data from one device and other devices of the same type
 * under the same owner that share at least one reflectogram sync group with it. Init fills
 * DeviceIndex and DistinctTime on a worker thread, then builds the legend and the time list and
 * draws two OxyPlot models. One model is a phase scatter plot over 0–360° with a sine reference
 * line, and the other shows the raw waveforms at one time tick. Clicking a scatter point or
 * setting SelectedTime rebuilds only the waveform model for that tick. Both plot builders read
 * DeviceIndex and DistinctTime, so ResetDeviceIndex has to finish before either is built.
 */
using JalvaRel.CommonObjects;
using JalvaRel.Data;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;

namespace JalvaRel.Server.Diagnostic.Charts
{
    internal class MultisensorWaveformControlViewModel : BaseViewModel
    {
        /// <summary>
        /// Keyed by device id; holds the selected device plus every matching peer found by
        /// ResetDeviceIndex.
        /// </summary>
        public ConcurrentDictionary<long, WaveformIndexItem> DeviceIndex { get; } = new ConcurrentDictionary<long, WaveformIndexItem>();

        /// <summary>
        /// Items bound to the legend; Init refills it and gives each item a brush matching its plot
        /// color.
        /// </summary>
        public ObservableCollection<WaveformIndexItem> Legend { get; } = new ObservableCollection<WaveformIndexItem>();

        /// <summary>
        /// Sorted, duplicate-free union of the time ticks present in any device's DataIndex; these
        /// ticks are the keys passed to GetWaveformModel.
        /// </summary>
        public List<long> DistinctTime { get; } = new List<long>(); 

        /// <summary>
        /// One entry per tick in DistinctTime, with its offset from the earliest tick and how many
        /// devices have data there.
        /// </summary>
        public ObservableCollection<TimeDiff> Times { get; } = new ObservableCollection<TimeDiff>();

        /// <summary>
        /// Palette picked by SyncGroupId modulo its nine entries, so index 9 wraps back to Red; the
        /// scatter markers, waveform lines and legend brushes all use the same color for a device.
        /// </summary>
        public OxyColor[] GropupPrpdColors { get; } = new OxyColor[]
        {
            OxyColors.Red,
            OxyColors.Blue,
            OxyColors.Green,
            OxyColors.Orange,
            OxyColors.Purple,
            OxyColors.DodgerBlue,
            OxyColors.Gray,
            OxyColors.DarkRed,
            OxyColors.Black
        };

        /// <summary>
        /// Only stores the arguments; nothing is loaded until Init is called.
        /// </summary>
        public MultisensorWaveformControlViewModel(IPdDevice<IComplexPulse> source, long? deviceId, DateTime time)
        {
            DeviceId=deviceId;
            Source=source;
            Time=time;
        }

        public DateTime Time { get; set; }

        public long? DeviceId { get; }

        public IPdDevice<IComplexPulse> Source { get; }

        /// <summary>
        /// IsBusy stays set for the whole rebuild and is cleared in finally, even if drawing
        /// throws.
        /// </summary>
        public async Task Init()
        {
            try
            {
                IsBusy = true;
                // The device lookup and the per-device Build/Calculate run off the UI thread; the
                // collections bound to the view are changed only after the await.
                await Task.Run(()=> ResetDeviceIndex());
                Legend.Clear();
                foreach(var v in DeviceIndex.Values)
                {
                    // Converts the OxyPlot color into a WPF brush so the legend matches the plot.
                    var color = GropupPrpdColors[v.SyncGroupId % GropupPrpdColors.Length];
                    v.Color = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B)); 
                    Legend.Add(v);
                }
                Times.Clear();
                if(DistinctTime.Count>0)
                {
                    // DistinctTime holds ticks; the minimum is the first element because the list
                    // is sorted, so the first entry's MsDiff is 0.
                    var first = new DateTime(DistinctTime.Min());

                    foreach(var t in DistinctTime)
                    {
                        var time = new DateTime(t);
                        // Count is the number of devices whose DataIndex has this tick, e.g. 3
                        // when three of the indexed devices recorded at that moment.
                        var count = 0;
                        foreach (var v in DeviceIndex.Values)
                        {
                            if(v.DataIndex.ContainsKey(t))
                                count++;
                        }
                        var diff = Math.Abs((time - first).TotalMilliseconds);
                        Times.Add(new TimeDiff()
                        {
                            MsDiff=diff,
                            Time=time,
                            Count=count
                        });
                    }
                }

                await RedrawPlotsAsync();
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Async void wrapper for callers that cannot await; any exception from redrawing is
        /// swallowed so it cannot escape to the caller.
        /// </summary>
        public async void RedrawPlots()
        {
            try
            {
                await RedrawPlotsAsync();
            }
            catch
            {

            }
        }

        async Task RedrawPlotsAsync()
        {
            // Detaches the handler from the outgoing model so a stale plot no longer changes the
            // waveform; the new model is subscribed inside GetGroupPrpdPlotModel.
            if (_prpdGroupModel!=null)
                _prpdGroupModel.MouseDown -= Model_MouseDown;
            PrpdGroupModel=await Task.Run(() => GetGroupPrpdPlotModel());
            // Shows the waveform for the chosen time, or else for the earliest tick; when there
            // are no ticks the previous waveform model is kept.
            if (SelectedTime!=null)
            {
                WaveformModel=await Task.Run(() => GetWaveformModel(SelectedTime.Time.Ticks));
            }
            else if (DistinctTime.Count>0)
            {
                WaveformModel=await Task.Run(() => GetWaveformModel(DistinctTime[0]));
            }
        }

        /// <summary>
        /// Clears and refills the index; if DeviceId is null or the device is not found, both
        /// collections stay empty, and any exception is swallowed, leaving whatever was added so
        /// far.
        /// </summary>
        void ResetDeviceIndex()
        {
            try
            {
                DeviceIndex.Clear();
                DistinctTime.Clear();
                if (DeviceId.HasValue)
                {
                    var data = DataSourceAdapter.Current.GetRootObjects();
                    var device = data.GetDeviceById(DeviceId.Value);
                    if (device==null)
                        return;
                    DeviceIndex.TryAdd(device.Id, new WaveformIndexItem(this)
                    {
                        Device=device,
                        Source=Source
                    });
                    // Sync group ids found in the selected device's own pulses; a peer is kept
                    // only if its pulses share at least one of them.
                    var syncGroups = Source.Where(c => c.Reflectogram!=null).Where(c => c.Reflectogram.SyncGroupId.HasValue).Select(c => c.Reflectogram.SyncGroupId.Value).Distinct().ToHashSet();

                    // Candidates are sibling devices under the same owner with the same Type,
                    // excluding the selected device itself.
                    foreach (var potential in device.Owner.Devices.Where(d => d.Type==device.Type && d.Id!=DeviceId.Value))
                    {
                        // Each candidate's raw data is fetched at the same Time the view was
                        // opened for, then turned into signals by the type's handler.
                        var raw = DataSourceAdapter.Current.GetRawDataItem(potential.Id, Time);
                        var signal = DefaultHandlers.Items.GetSignals(potential.Type, raw);
                        if (signal!=null)
                        {
                            if (signal.Where(c => c.Reflectogram!=null).Any(c => c.Reflectogram.SyncGroupId.HasValue))
                            {
                                var syncGroups2 = signal.Where(c => c.Reflectogram!=null).Where(c => c.Reflectogram.SyncGroupId.HasValue).Select(c => c.Reflectogram.SyncGroupId.Value).Distinct().ToHashSet();
                                if(syncGroups.Intersect(syncGroups2).Any())
                                {
                                    // TryAdd keeps the first entry if an id were seen twice.
                                    DeviceIndex.TryAdd(potential.Id, new WaveformIndexItem(this)
                                    {
                                        Device=potential,
                                        Source=signal
                                    });
                                }
                            }
                        }
                    }

                    // Build must run first: the second pass enumerates DataIndex values, which are
                    // read only after every item has been built.
                    Parallel.ForEach(DeviceIndex.Values, v => { v.Build(); });
                    Parallel.ForEach(DeviceIndex.Values.SelectMany(i => i.DataIndex.Values), v => { v.Calculate(); });
                    DistinctTime.AddRange(DeviceIndex.Values.SelectMany(v=>v.DataIndex.Select(i=>i.Key)).Distinct().OrderBy(i=>i).ToList());

                    int index = 0;
                    // Overwrites SyncGroupId with a running index 0, 1, 2… in dictionary order, so
                    // it serves as a color and series index, not the reflectogram group id.
                    foreach (var v in DeviceIndex)
                    {
                        v.Value.SyncGroupId = index++;
                    }
                }
            }
            catch
            {

            }
        }

        PlotModel _prpdGroupModel;
        public PlotModel PrpdGroupModel
        {
            get
            {
                return _prpdGroupModel;
            }
            set
            {
                _prpdGroupModel = value;
                OnPropertyChanged(nameof(PrpdGroupModel));
            }
        }

        /// <summary>
        /// One scatter series per checked device: X is pulse phase in degrees and Y is amplitude
        /// times the device's amp factor, on a Y axis shared by devices with the same measurement
        /// type.
        /// </summary>
        PlotModel GetGroupPrpdPlotModel()
        {
            var Model = new PlotModel
            {
                PlotAreaBackground = OxyColors.WhiteSmoke,
                IsLegendVisible=false
            };
            Model.Legends.Add(new Legend { LegendPosition=LegendPosition.TopRight });
            var xAxis = new LinearAxis
            {
                MajorGridlineStyle=LineStyle.Solid,
                MinorGridlineStyle=LineStyle.Solid,
                MinorGridlineColor=OxyColor.FromArgb(128, 211, 211, 211),
                Position=AxisPosition.Bottom,
                AxisTitleDistance=0,
                TextColor=OxyColors.Blue,
                TitleFontSize=1,
                TitleColor=OxyColors.Transparent,
                TickStyle=TickStyle.Inside,
                Minimum=0,
                Maximum=360,
                MajorStep=45,
                MinorStep=15,
                StringFormat="#°"
            };
            Model.Axes.Add(xAxis);

            double amplitudeMin = double.MaxValue;
            double amplitudeMax = double.MinValue;
            Dictionary<MeasurementType, string> yDictionary = new Dictionary<MeasurementType, string>();
            foreach (var v in DeviceIndex.Where(i => i.Value.IsChecked))
            {
                var type = v.Value.GetMeasurementType();
                // Ось Y
                if (!yDictionary.TryGetValue(type, out string key))
                {
                    key=type.ToString();
                    // Each new measurement type gets its own left axis; the tier is the count of
                    // types seen so far, so axes stack outward from tier 0.
                    Model.Axes.Add(GetYAxis(PulseUnitTools.GetUnits(type, false, false, false), key, yDictionary.Count));
                    yDictionary.Add(type, key);
                }

                var series = new ScatterSeries
                {
                    BinSize=4,
                    MarkerFill=GropupPrpdColors[v.Value.SyncGroupId% GropupPrpdColors.Length],
                    MarkerSize=6,
                    MarkerType=MarkerType.Diamond,
                    YAxisKey=key,
                    Title=v.Value.Name
                };
                var ampFactor = v.Value.GetAmpFactor();
                foreach (var i in DistinctTime)
                {
                    if (v.Value.DataIndex.TryGetValue(i, out var value))
                    {
                        foreach (var c in value.Source)
                        {
                            // The point's value carries the series index and its tag carries the
                            // time tick; Model_MouseDown reads the tag to pick the waveform to
                            // show.
                            series.Points.Add(new ScatterPoint(c.Phase, value.Amplitude*ampFactor
                                , double.NaN, value.Parent.SyncGroupId, i));
	                        amplitudeMin=Math.Min(amplitudeMin, value.Amplitude);
                            amplitudeMax=Math.Max(amplitudeMax, value.Amplitude);
                        }
                    }
                }
                Model.Series.Add(series);
            }

            // The sine reference is sized from the collected amplitude range.
            DrawSin(amplitudeMin, amplitudeMax, Model);

            Model.MouseDown += Model_MouseDown;
            return Model;
        }

        /// <summary>
        /// Left-click on a scatter point rounds the hit index to a point and redraws the waveform
        /// for that point's tick; other clicks do nothing, and errors are swallowed.
        /// </summary>
        async void Model_MouseDown(object sender, OxyMouseDownEventArgs e)
        {
            try
            {
                if (e.HitTestResult!=null && e.ChangedButton==OxyMouseButton.Left && e.HitTestResult!=null)
                {
                    var s = e.HitTestResult.Element as ScatterSeries;
                    if (s!=null)
                    {
                        var index = (int)Math.Round(e.HitTestResult.Index);
                        // The rounded index can land past the last point, so it is range-checked
                        // before use.
                        if (index<s.Points.Count)
                        {
                            var point = s.Points[index];
                            WaveformModel=await Task.Run(() => GetWaveformModel((long)point.Tag));
                            e.Handled=true;
                        }
                    }
                }
            }
            catch
            {

            }
        }

        PlotModel _waveformModel;
        public PlotModel WaveformModel
        {
            get
            {
                return _waveformModel;
            }
            set
            {
                _waveformModel = value;
                OnPropertyChanged(nameof(WaveformModel));
            }
        }

        TimeDiff _selectedTime;
        /// <summary>
        /// Setting the property redraws the waveform for the new time; setting null leaves the
        /// current waveform in place.
        /// </summary>
        public TimeDiff SelectedTime 
        { 
            get 
            { 
                return _selectedTime; 
            } 
            set 
            {
                _selectedTime = value;
                ChangeTime(value);
            } 
        }

        public async void ChangeTime(TimeDiff time)
        {
            try
            {
                if (time==null)
                    return;
                WaveformModel=await Task.Run(() => GetWaveformModel(time.Time.Ticks));
            }
            catch
            {

            }
        }

        /// <summary>
        /// Draws every checked device's pulses at the given tick as line series; a device with no
        /// data at that tick is skipped.
        /// </summary>
        public PlotModel GetWaveformModel(long groupIndex)
        {
            var Model = new PlotModel
            {
                PlotAreaBackground = OxyColors.WhiteSmoke,
                IsLegendVisible=false
            };
            Model.Legends.Add(new Legend { LegendPosition=LegendPosition.TopRight });
            var xAxis = new LinearAxis
            {
                MajorGridlineStyle=LineStyle.Solid,
                MinorGridlineStyle=LineStyle.Solid,
                MinorGridlineColor=OxyColor.FromArgb(128, 211, 211, 211),
                Position=AxisPosition.Bottom,
                TextColor=OxyColors.Blue,
                TickStyle=TickStyle.Inside,
            };
            Model.Axes.Add(xAxis);

            Dictionary<MeasurementType, string> yDictionary = new Dictionary<MeasurementType, string>();
            // The X unit is chosen from the largest sample interval Dt among devices with data
            // here, defaulting to 10 when none have any.
            List<double> deltaList = new List<double>();
            foreach (var index in DeviceIndex.Values.Where(v=>v.IsChecked))
            {
                if (index.DataIndex.TryGetValue(groupIndex, out var value))
                {
                    deltaList.Add(value.Parent.Dt);
                }
            }
            double delta = 10;
            if (deltaList.Any())
                delta=deltaList.Max();
            var step = 1.0;
            // Above 50 the X axis switches from nanoseconds to milliseconds: positions are divided
            // by 1e6, so sample 1000 at Dt 100 plots at 0.1 instead of 100000.
            if (delta>50)
            {
                xAxis.Title=Tools.Properties.Resources.Miliseconds;
                step=1e6;
            }
            else
                xAxis.Title=Tools.Properties.Resources.Ns;
            foreach (var index in DeviceIndex.Values.Where(v => v.IsChecked))
            {
                if (index.DataIndex.TryGetValue(groupIndex, out var value))
                {
                    var type = value.Parent.GetMeasurementType();
                    // Ось Y
                    if (!yDictionary.TryGetValue(type, out string key))
                    {
                        key=type.ToString();
                        Model.Axes.Add(GetYAxis(PulseUnitTools.GetUnits(type, false, false, false), key, yDictionary.Count));
                        yDictionary.Add(type, key);
                    }
                    var line = new LineSeries
                    {
                        YAxisKey=key,
                        StrokeThickness=1.1,
                        Color=GropupPrpdColors[value.Parent.SyncGroupId% GropupPrpdColors.Length],
                        Decimator=Decimator.Decimate,
                        Title=value.Parent.Name
                    };

                    foreach (var item in value.Source)
                    {
                        var offset = item.TriggerOffsetNS;
                        if (step>1)
                            offset=item.TriggerOffsetNS/step;
                        var ampFactor = PulseUnitTools.GetAmpFactor(type, false, false);
                        for (int i = 0; i<item.Signal.Length; i++)
                        {
                            // X is the sample index times Dt, scaled to the axis unit, plus the
                            // pulse's trigger offset in the same unit, so pulses line up on a
                            // common time base.
                            line.Points.Add(new DataPoint(i*value.Parent.Dt/step+offset, item.Signal[i]*ampFactor));
                        }
                        // A NaN point at the last X breaks the line so consecutive pulses in the
                        // same series are not joined.
                        line.Points.Add(new DataPoint(line.Points[line.Points.Count - 1].X, double.NaN));
                    }
                    Model.Series.Add(line);
                }
            }

            return Model;
        }

        /// <summary>
        /// Left value axis keyed so series with the same measurement type share it; the tier sets
        /// its offset from the plot area.
        /// </summary>
        static OxyPlot.Axes.Axis GetYAxis(string units, string key, int tier)
        {
            return new OxyPlot.Axes.LinearAxis
            {
                Position=AxisPosition.Left,
                MajorGridlineStyle=LineStyle.Solid,
                MinorGridlineStyle=LineStyle.Solid,
                MinorGridlineColor=OxyColor.FromArgb(128, 211, 211, 211),
                TextColor=OxyColors.Red,
                TickStyle=TickStyle.Inside,
                Title=units,
                Key=key,
                PositionTier=tier
            };
        }

        /// <summary>
        /// Linearly maps value from [min, max] to [minScale, maxScale] and clamps the result, e.g.
        /// 0 in [-1, 1] onto [2, 12] gives 7; when min equals max the division yields NaN or
        /// infinity and minScale is returned.
        /// </summary>
        static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            var result = minScale + (value - min) / (max - min) * (maxScale - minScale);

            if (double.IsNaN(result) || double.IsInfinity(result))
                return minScale;

            if (result < minScale)
                return minScale;

            if (result > maxScale)
                return maxScale;

            return result;
        }

        /// <summary>
        /// Adds a sine over 0–360° in 2° steps (181 points) across the amplitude range widened by
        /// 10% of its span on each side, e.g. 2..12 becomes 1..13 so the peak at 90° sits at 13.
        /// </summary>
        static void DrawSin(double min, double max, PlotModel Model)
        {
            try
            {
                var distance = Math.Abs(max - min)*0.1;
                min-=distance;
                max+=distance;
                if (Model!=null)
                {
                    var sin = new LineSeries
                    {
                        StrokeThickness=1,
                        Color=OxyColors.DodgerBlue,
                        Tag="SIN"
                    };
                    var x = 0.0;
                    var y = 0.0;
                    List<DataPoint> source = new List<DataPoint>();
                    for (double i = 0.0; i<=360.0; i+=2)
                    {
                        x=i;
                        y=Scale(Math.Sin(Math.PI / 180 * i), -1, 1, min, max);
                        source.Add(new DataPoint(x, y));
                    }
                    foreach(var item in source.OrderBy(i=>i.X))
                    {
                        sin.Points.Add(item);
                    }

                    // Any earlier series tagged "SIN" is removed first, so repeated calls leave a
                    // single reference curve.
                    foreach (var item in Model.Series.OfType<LineSeries>().Where(s => s.Tag as string == "SIN").ToArray())
                    {
                        Model.Series.Remove(item);
                    }
                    Model.Series.Add(sin);
                }
            }
            catch
            {

            }
        }
    }

    /// <summary>
    /// Entry in the time list; Time is the tick as a DateTime, MsDiff its offset from the earliest
    /// tick, and Count the number of devices with data there.
    /// </summary>
    class TimeDiff
    {
        public override string ToString()
        {
            // Shows the offset rounded to whole milliseconds plus the count, e.g. MsDiff 12.6 with
            // Count 3 gives "+13", the milliseconds label, then "(3)".
            return $"+{Math.Round(MsDiff)} {Tools.Properties.Resources.Miliseconds} ({Count})";
        }

        public DateTime Time { get; set; } 

        public double MsDiff { get; set; }

        public int Count { get; set; }
    }
}
