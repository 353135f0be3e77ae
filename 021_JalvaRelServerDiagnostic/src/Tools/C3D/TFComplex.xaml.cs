/*
 * Any change to IsAmpInNc, IsFiltered or ItemsSource goes through the shared Changed callback. It
 * rebuilds the whole plot model from the current values of all three, so the order in which they
 * are set does not matter. CreateModel turns each pulse's waveform into one T-F point through
 * PulseTimeFrequency.TryGet and places amplitude on a colour axis. ChannelNames is registered
 * without a callback, so changing it does not redraw the plot.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JalvaRel.Data;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace JalvaRel.Server.Diagnostic.Tools.C3D
{
    /// <summary>
    /// The T-F map of one channel (ItemsSource, its pulses): each pulse with a waveform at its
    /// equivalent time length (ns) and bandwidth (MHz), coloured by amplitude (in nC when
    /// IsAmpInNc on an HF channel). With IsFiltered only pulses that pass the filters are drawn.
    /// </summary>
    public partial class TFComplex : UserControl
    {
        public static readonly DependencyProperty ChannelNamesProperty = DependencyProperty.Register("ChannelNames", typeof(Dictionary<int, string>), typeof(TFComplex), new FrameworkPropertyMetadata(null));
        public static readonly DependencyProperty IsAmpInNcProperty = DependencyProperty.Register("IsAmpInNc", typeof(bool), typeof(TFComplex), new FrameworkPropertyMetadata(false, Changed));
        /// <summary>
        /// Defaults to true, so unless it is set to false only pulses that pass CanUsePulse are
        /// drawn.
        /// </summary>
        public static readonly DependencyProperty IsFilteredProperty = DependencyProperty.Register("IsFiltered", typeof(bool), typeof(TFComplex), new FrameworkPropertyMetadata(true, Changed));
        /// <summary>
        /// Typed as object: Changed casts it with as, so anything that is not an
        /// IEnumerable&lt;IComplexPulse&gt; gives a null model and clears the plot.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(object), typeof(TFComplex), new FrameworkPropertyMetadata(null, Changed));

        public TFComplex()
        {
            InitializeComponent();
        }

        public IPdExpertResultProvider PdExpertResultProvider { get; set; }

        public EnabledChannel SelectedChannel { get; set; }

        public Dictionary<int, string> ChannelNames
        {
            get { return (Dictionary<int, string>)GetValue(ChannelNamesProperty); }
            set { SetValue(ChannelNamesProperty, value); }
        }

        public bool IsAmpInNc
        {
            get { return (bool)GetValue(IsAmpInNcProperty); }
            set { SetValue(IsAmpInNcProperty, value); }
        }

        public bool IsFiltered
        {
            get { return (bool)GetValue(IsFilteredProperty); }
            set { SetValue(IsFilteredProperty, value); }
        }

        public object ItemsSource
        {
            get { return GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var tf = (TFComplex)d;
            tf.plot.Model = CreateModel(tf.ItemsSource as IEnumerable<IComplexPulse>, tf.IsFiltered, tf.IsAmpInNc);
        }

        internal static PlotModel CreateModel(IEnumerable<IComplexPulse> pulses, bool filtered, bool ampInNc)
        {
            // No source gives no model, so the plot shows nothing rather than empty axes.
            if (pulses == null)
                return null;
            var model = new PlotModel();
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Title = $"T, {Properties.Resources.Ns}" });
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Title = $"F, {Properties.Resources.MHZ}" });
            // Maps each point's Value (the amplitude) onto 100 Jet colours between the smallest
            // and largest amplitude shown.
            model.Axes.Add(new LinearColorAxis { Position = AxisPosition.Right, Palette = OxyPalettes.Jet(100), Title = Properties.Resources.Amplitude });
            var series = new ScatterSeries { MarkerType = MarkerType.Circle, MarkerSize = 2 };
            foreach (var pulse in pulses.Where(p => !filtered || p.CanUsePulse()))
            {
                if (!PulseTimeFrequency.TryGet(pulse, out var t, out var f))
                    continue;
                // The absolute value colours negative-polarity pulses the same as positive ones.
                var amp = System.Math.Abs(pulse.ActualAmplitude);
                // Only HF channels with an owner are scaled; other pulses keep raw amplitude units
                // on the same axis. For example, -0.5 on an HF channel with Sens 20 is coloured as
                // 10.
                if (ampInNc && pulse.Owner != null && pulse.Owner.IsHF)
                    amp *= pulse.Owner.Sens;
                // A NaN size makes OxyPlot draw the point with the series MarkerSize of 2.
                series.Points.Add(new ScatterPoint(t, f, double.NaN, amp));
            }
            model.Series.Add(series);
            return model;
        }
    }
}
