using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JalvaRel.Data;
using JalvaRel.Server.Diagnostic.Charts;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Pulse height distribution of one enabled channel: the number of pulses in each of Bins
    /// equal amplitude bins from 0 to the largest absolute amplitude, for the positive pulses, the
    /// negative ones (by magnitude), both summed, or both as two curves (PdhPolarity).
    /// </summary>
    public partial class PDHWindow : Window
    {
        internal const int Bins = 50;

        private readonly IPdDevice<IComplexPulse> _pulses;

        public PDHWindow(IPdDevice<IComplexPulse> pulses, Dictionary<int, string> channelNames)
        {
            InitializeComponent();
            _pulses = pulses;
            channelBox.ItemsSource = pulses.Where(c => c.IsEnabled)
                .Select(c => new KeyValuePair<int, string>(c.Number, channelNames != null && channelNames.TryGetValue(c.Number, out var name)
                    ? name : $"{Properties.Resources.Channel} {c.Number + 1}"))
                .ToList();
            polarityBox.ItemsSource = Enum.GetValues(typeof(PdhPolarity));
            polarityBox.SelectedItem = PdhPolarity.All;
            channelBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Counts by bin (index 0 is the lowest) of the pulses of the polarity; Sum counts every
        /// pulse by magnitude. The bin width is max / Bins; a pulse at max falls into the last bin.
        /// </summary>
        internal static int[] Histogram(IEnumerable<IComplexPulse> pulses, PdhPolarity polarity, double max)
        {
            var counts = new int[Bins];
            if (max <= 0)
                return counts;
            foreach (var pulse in pulses)
            {
                var amp = pulse.ActualAmplitude;
                if (polarity == PdhPolarity.Pos && amp <= 0 || polarity == PdhPolarity.Neg && amp >= 0)
                    continue;
                counts[Math.Min(Bins - 1, (int)(Math.Abs(amp) / max * Bins))]++;
            }
            return counts;
        }

        private void selection_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!(channelBox.SelectedItem is KeyValuePair<int, string> item) || !(polarityBox.SelectedItem is PdhPolarity polarity))
                return;
            var channel = _pulses.First(c => c.Number == item.Key);
            var max = channel.Count > 0 ? channel.Max(p => Math.Abs(p.ActualAmplitude)) : 0;
            var model = new PlotModel { Title = item.Value };
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Title = Properties.Resources.Amplitude });
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Title = Properties.Resources.Count, Minimum = 0 });
            if (polarity == PdhPolarity.All)
            {
                model.Series.Add(CreateSeries(Histogram(channel, PdhPolarity.Pos, max), max, Properties.Resources.PolarityPos));
                model.Series.Add(CreateSeries(Histogram(channel, PdhPolarity.Neg, max), max, Properties.Resources.PolarityNeg));
            }
            else
                model.Series.Add(CreateSeries(Histogram(channel, polarity, max), max, polarity.ToString()));
            plot.Model = model;
        }

        private static LineSeries CreateSeries(int[] counts, double max, string title)
        {
            var series = new LineSeries { Title = title };
            for (int i = 0; i < counts.Length; i++)
                series.Points.Add(new DataPoint((i + 0.5) * max / Bins, counts[i]));
            return series;
        }
    }
}
