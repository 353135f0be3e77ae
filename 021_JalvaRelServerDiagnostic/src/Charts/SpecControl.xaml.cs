/*
 * Shows a frequency scan as two area charts and collects pulse views in tabs. Setting ItemsSource
 * starts a background task that builds one chart from the Pulses values and one from the Power
 * values. Each finished model is handed back to the UI thread through the Dispatcher. AppendPulses
 * puts each new PdWrapper in a tab. Dispose releases every wrapper that was created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using JalvaRel.Data;
using JalvaRel.Data.DimLoc;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using JalvaRel.Server.Diagnostic.Tools.Properties;
using OxyPlot.Wpf;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// Interaction logic for SpecControl.xaml
    /// </summary>
    public partial class SpecControl: UserControl, IDisposable
    {
        /// <summary>
        /// Each change to ItemsSource calls ItemsSourceChanged, which starts a rebuild of both
        /// charts.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(stFreqScan), typeof(SpecControl),
                new FrameworkPropertyMetadata(default(stFreqScan), ItemsSourceChanged));
        private JalvaRel.Server.Diagnostic.Tools.PdWrapper _wrapper = null;
        /// <summary>
        /// Earlier wrappers are kept here after a newer one replaces _wrapper, so Dispose can still
        /// reach all of them.
        /// </summary>
        private readonly List<JalvaRel.Server.Diagnostic.Tools.PdWrapper> _olderWrappers = new List<JalvaRel.Server.Diagnostic.Tools.PdWrapper>();
        public SpecControl()
        {
            InitializeComponent();
            plot0.SetCustomController();
            plot1.SetCustomController();
        }
        public stFreqScan ItemsSource
        {
            get => (stFreqScan)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        private static void ItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is SpecControl control)
                control.ItemsSourceChanged();
        }

        internal void ItemsSourceChanged()
        {
            // The current ItemsSource is read here on the UI thread and passed as the task state,
            // because a DependencyObject cannot be read from the worker thread.
            Task.Factory.StartNew(GetModelAsync, ItemsSource);
        }

        public void AppendPulses(IPdDevice<IComplexPulse> pulses, DateTime savetime, string deviceType, stFreqScan data)
        {
            try
            {
                // Only the newest wrapper is kept in _wrapper; older ones stay in their tabs until Dispose.
                if(_wrapper != null)
                {
                    _olderWrappers.Add(_wrapper);
                }
                _wrapper = new JalvaRel.Server.Diagnostic.Tools.PdWrapper();
                _wrapper.AppendPulses(pulses, savetime, deviceType, null, new Dictionary<int, string>(), false, false, null, false);
                TabItem item = new TabItem();
                // The header shows frequencies in MHz with one decimal, e.g. a Freq1 of 433920000
                // gives 433.9. Any other MeasType leaves the header empty.
                switch (data.PRPD.MeasType)
                {
                    case T_Tuner_PDMeasTypes.MEAS_RANGE:
                        item.Header = $"{JalvaRel.Server.Diagnostic.Tools.Properties.Resources.MeasurementInRange} {data.PRPD.Freq1 / 1_000_000.0:0.0} {JalvaRel.Server.Diagnostic.Tools.Properties.Resources.MHZ}";
                        break;
                    case T_Tuner_PDMeasTypes.MEAS_SCAN:
                        item.Header = $"{JalvaRel.Server.Diagnostic.Tools.Properties.Resources.MeasurementInRange} {data.PRPD.Freq1 / 1_000_000.0:0.0} - {data.PRPD.Freq2 / 1_000_000.0:0.0} {JalvaRel.Server.Diagnostic.Tools.Properties.Resources.MHZ}";
                        break;
                }

                item.Content = _wrapper;
                tabControl.Items.Add(item);
                // Index 0 selects the first tab, not the one just added.
                tabControl.SelectedIndex = 0;
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Runs on a pool thread and builds both models there. The plot controls belong to the UI
        /// thread, so each Model is assigned through BeginInvoke. Exceptions at either stage are
        /// swallowed, so a failed build leaves the previous chart in place.
        /// </summary>
        private void GetModelAsync(object state)
        {
            try
            {
                var item = (stFreqScan)state;
                var tmp = CreateDataModel0(item);
                Dispatcher.BeginInvoke(new Action<PlotModel>(m =>
                {
                    try
                    {
                        plot0.Model = m;
                    }
                    catch
                    {
                        // ignored
                    }
                }), tmp);

                // The second model is built only after the first assignment has been queued, so
                // plot0 can update before plot1.
                var tmp1 = CreateDataModel1(item);
                Dispatcher.BeginInvoke(new Action<PlotModel>(m =>
                {
                    try
                    {
                        plot1.Model = m;
                    }
                    catch
                    {
                        // ignored
                    }
                }), tmp1);
            }
            catch
            {
                // ignored
            }
        }
        /// <summary>
        /// With a value above zero, both chart builders ignore the array length and plot exactly
        /// 1329 points starting at 200.
        /// </summary>
        public int Version { get; set; }
        /// <summary>
        /// Several rebuild tasks can run at once, so both builders share this lock and never build
        /// at the same time.
        /// </summary>
        private readonly object _lock = new object();
        public PlotModel CreateDataModel0(stFreqScan data)
        {
            lock (_lock)
            {
                var model = CreateModel(JalvaRel.Server.Diagnostic.Tools.Properties.Resources.NWTPerSec, JalvaRel.Server.Diagnostic.Tools.Properties.Resources.MHZFreq);
                var s = new AreaSeries { Color = OxyColors.DodgerBlue, Fill = OxyColor.FromAColor(64, OxyColors.DodgerBlue) };
                int cnt = data.Pulses.Length;
                // X values start at x0 and go up by 0.5 per sample. With Version 0 and 10 pulses
                // they run from 45 to 49.5. With Version above 0 they run from 200 to 200 + 1328 *
                // 0.5 = 864.
                double x0 = 45;
                if (Version > 0)
                {
                    cnt = 1329;
                    x0 = 200;
                }
                for (int x = 0; x < cnt; x++) s.Points.Add(new DataPoint(x0 + x * 0.5, data.Pulses[x]));
                if (s.Points.Count > 0)
                    s.ConstantY2 = s.Points.Min(p => p.Y);
                model.Series.Add(s);
                return model;
            }
        }

        public PlotModel CreateDataModel1(stFreqScan data)
        {
            lock (_lock)
            {
                var model = CreateModel(JalvaRel.Server.Diagnostic.Tools.Properties.Resources.DBMs, JalvaRel.Server.Diagnostic.Tools.Properties.Resources.MHZFreq);
                var s = new AreaSeries { Color = OxyColors.DodgerBlue, Fill = OxyColor.FromAColor(64, OxyColors.DodgerBlue) };
                // The point count comes from Pulses.Length even though this chart plots Power
                // values.
                int cnt = data.Pulses.Length;
                double x0 = 45;
                if (Version > 0)
                {
                    cnt = 1329;
                    x0 = 200;
                }
                for (int x = 0; x < cnt; x++) s.Points.Add(new DataPoint(x0 + x * 0.5, data.Power[x]));
                if (s.Points.Count > 0)
                    s.ConstantY2 = s.Points.Min(p => p.Y);
                model.Series.Add(s);
                return model;
            }
        }

        /// <summary>
        /// Builds an empty model with a linear frequency axis at the bottom and a value axis on the
        /// right. Both builders then add their single series to it.
        /// </summary>
        private static PlotModel CreateModel(string yAxisTitle, string xAxisTitle)
        {
            var model = new PlotModel();
            model.Background = OxyColors.LightGray;
            model.PlotAreaBackground = OxyColors.WhiteSmoke;
            model.Background = OxyColors.White;

            var xAxis = new LinearAxis
            {
                MajorGridlineStyle = LineStyle.None,
                MinorGridlineStyle = LineStyle.None,
                MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211),
                Position = AxisPosition.Bottom,
                TextColor = OxyColors.Red,
                Title = xAxisTitle,
                TickStyle = TickStyle.Outside
            };
            model.Axes.Add(xAxis);
            var yAxis = new LinearAxis
            {
                MajorGridlineStyle = LineStyle.None,
                MinorGridlineStyle = LineStyle.None,
                MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211),
                Position = AxisPosition.Right,
                AxisTitleDistance = 0.0,
                TextColor = OxyColors.Blue,
                Title = yAxisTitle,
                TickStyle = TickStyle.Outside
            };
            model.Axes.Add(yAxis);
            return model;
        }

        /// <summary>
        /// Disposes the older wrappers first and then the current one. Any exception stops the loop
        /// and is swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                foreach (var older in _olderWrappers)
                    older.Dispose();
                if(_wrapper != null)
                    _wrapper.Dispose();
            }catch
            {
                // ignored
            }
        }
    }
}
