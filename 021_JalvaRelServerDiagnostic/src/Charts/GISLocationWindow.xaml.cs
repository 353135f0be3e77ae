using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using JalvaRel.Data;
using JalvaRel.Data.Processing;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// PD source location between two sensors: the pulses of the datasets both groups hold at
    /// the same time are paired by arrival time (GISPulseProcessor), each pair's delay gives a
    /// distance from sensor 0 (in relative mode over the section the delays show, halved), and
    /// the distances are counted in half-metre bins; the fullest bin is the location. The
    /// settings (mode, section length, propagation factor from the list) are changed in place,
    /// so the caller keeps what the user ends with.
    /// </summary>
    public partial class GISLocationWindow : Window
    {
        private readonly PulseGroup _source;
        private readonly PulseGroup _target;
        private readonly GISPulseProcessorSettings _settings;
        private readonly InterdeviceSync _syncType;
        private readonly string _sourceName;
        private readonly string _targetName;

        public GISLocationWindow(PulseGroup source, PulseGroup target, GISPulseProcessorSettings settings, InterdeviceSync syncType, string sourceName, string targetName, ScaleFactorList factors)
        {
            InitializeComponent();
            _source = source;
            _target = target;
            _settings = settings;
            _syncType = syncType;
            _sourceName = sourceName;
            _targetName = targetName;
            relative.IsChecked = settings.IsRelative;
            absolute.IsChecked = !settings.IsRelative;
            distanceBox.Text = settings.Distance.ToString(CultureInfo.CurrentCulture);
            factorBox.ItemsSource = factors?.Items;
            factorBox.SelectedItem = factors?.Items.FirstOrDefault(f => f.Name == settings.ShortFactor?.Name);
            Locate();
        }

        /// <summary>
        /// The distances from sensor 0 of every pulse pair of the datasets the groups share.
        /// </summary>
        internal static List<double> GetDistances(PulseGroup source, PulseGroup target, GISPulseProcessorSettings settings, int syncType)
        {
            var processor = new GISPulseProcessor();
            var distances = new List<double>();
            foreach (var pair in source.Items.Join(target.Items, a => a.Time, b => b.Time, (a, b) => new { S0 = a, S1 = b }))
            {
                var result = processor.Process(pair.S0.Pulses, pair.S1.Pulses, settings, pair.S0.Time, syncType, null);
                if (result == null)
                    continue;
                var maxDistance = settings.IsRelative ? settings.GetMaxRelDistance(result.Signals) : 0;
                foreach (var item in result.Signals.SelectMany(s => s.Items))
                {
                    settings.GetDistance(item.Difference, maxDistance, out var distance, out _);
                    distances.Add(settings.IsRelative ? distance / 2 : distance);
                }
            }
            return distances;
        }

        private void Locate()
        {
            var line = GISPulseProcessor.GetPulseLine(GetDistances(_source, _target, _settings, (int)_syncType), 0);
            resultText.Text = ShowLine(plot, line, $"{_sourceName} – {_targetName}");
        }

        /// <summary>
        /// The pulse counts of the line as bars over metres; returns the fullest bin as "pair: metres" (NoPDData
        /// when the line is empty).
        /// </summary>
        internal static string ShowLine(OxyPlot.Wpf.PlotView plot, List<PulseLineItem> line, string pairName)
        {
            var model = new PlotModel();
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Title = Tools.Properties.Resources.Meter });
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Title = Tools.Properties.Resources.PulseCount, Minimum = 0 });
            var series = new LinearBarSeries { BarWidth = 4 };
            foreach (var item in line)
                series.Points.Add(new DataPoint(item.Meters, item.Count));
            model.Series.Add(series);
            plot.Model = model;
            var peak = line.OrderByDescending(l => l.Count).FirstOrDefault();
            return peak == null ? Tools.Properties.Resources.NoPDData
                : $"{pairName}: {peak.Meters.ToString("0.#", CultureInfo.CurrentCulture)} {Tools.Properties.Resources.Meter}";
        }

        /// <summary>
        /// The mode, section length (current culture) and propagation factor the user set, into the settings.
        /// </summary>
        internal static void ReadSettings(GISPulseProcessorSettings settings, bool isRelative, string distance, object factor)
        {
            settings.IsRelative = isRelative;
            settings.Distance = double.Parse(distance, CultureInfo.CurrentCulture);
            if (factor is ScaleFactor scaleFactor)
                settings.ShortFactor = scaleFactor;
        }

        private void refresh_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ReadSettings(_settings, relative.IsChecked == true, distanceBox.Text, factorBox.SelectedItem);
                Locate();
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
