/*
 * Builds an OxyPlot model for one pulse waveform and lets the user overlay matching pulses from
 * other enabled channels. AppendPulse stores the source and color, fills the channel check list
 * from the pulse's owner group, then builds the model. Ticking a channel rebuilds the whole model
 * from the stored source and color. GetModel groups all traces by unit string, giving each unit
 * its own left axis, and AddOnePulse turns each pulse's samples into a scaled line series with
 * markers for the pulse delay and duration.
 */
using JalvaRel.Data;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LegendPlacement = OxyPlot.Legends.LegendPlacement;
using LegendPosition = OxyPlot.Legends.LegendPosition;

namespace JalvaRel.Server.Diagnostic.Charts
{
    using Properties = JalvaRel.Server.Diagnostic.Tools.Properties;
    /// <summary>
    /// Interaction logic for ShapeWindowPlot.xaml
    /// </summary>
    public partial class ShapeWindowPlot : UserControl, IDisposable
    {
        /// <summary>
        /// Applied to the difference in TimeOfArrival before it is compared with 640 when picking
        /// pulses from other channels.
        /// </summary>
        private static readonly double msfactor = Math.Pow(10, 6);

        private IPulseSource _source;
        private OxyColor _color;
        /// <summary>
        /// Bound to the check list in the popup; GetModel reads it, so it must be filled before the
        /// model is built.
        /// </summary>
        private readonly ObservableCollection<EnabledChannel> _channels = new ObservableCollection<EnabledChannel>();
        public ShapeWindowPlot()
        {
            this.InitializeComponent();
            this.enabledChannels.ItemsSource = this._channels;
            this.plot.SetCustomController();
        }

        /// <summary>
        /// The unit comes from the owner channel's measurement type, the ConvertVToNC setting and
        /// whether the channel is HF. A pulse that is not complex, or has no owner, falls back to
        /// the DBMs resource.
        /// </summary>
        private string GetUnits(IPulseSource source)
        {
            var loading = Properties.Resources.DBMs;
            if (source is IComplexPulse complex && complex.Owner != null)
            {
                return PulseUnitTools.GetUnits(complex.Owner.MeasurementType, Properties.Settings.Default.ConvertVToNC, !complex.Owner.IsHF, false);
            }
            return loading;
        }
        public PlotModel Model
        {
            get => this.plot.Model;
        }
        public IPulseSource Source
        {
            get => this._source;
        }
        public void AppendPulse(IPulseSource source, OxyColor color)
        {
            try
            {
                // Cleared first so channels of a previously shown pulse do not stay in the list.
                this._channels.Clear();
                this._source = source;
                this._color = color;
                if (source is IComplexPulse c)
                {
                    foreach (var pdChannel in c.Owner.Owner.Where(channel => channel.IsEnabled))
                    {
                        // The pulse's own channel is checked but disabled, so it can't be toggled.
                        // GetModel's IsEnabled filter then keeps it from being added twice, since
                        // it is already the first entry.
                        this._channels.Add(new EnabledChannel(pdChannel.Number)
                        {
                            IsChecked = pdChannel.Number == c.Owner.Number,
                            IsEnabled = pdChannel.Number != c.Owner.Number
                        });
                    }
                }
                this.plot.Model = this.GetModel(source, color);
                this.IsHitTestVisible = true;
            }
            catch
            {

            }
        }

        private static LineAnnotation GetAnnotation(double x, OxyColor color, double thickness)
        {
            return new LineAnnotation()
            {
                Type = LineAnnotationType.Vertical,
                X = x,
                Color = color,
                StrokeThickness = thickness,
            };
        }
        private PlotModel GetModel(IPulseSource source, OxyColor color)
        {
            var result = new PlotModel
            {
                Background = OxyColors.LightGray,
            };
            result.IsLegendVisible = true;
            result.Legends.Add(new Legend()
            {
                LegendPlacement = LegendPlacement.Inside,
                LegendPosition = LegendPosition.TopRight,
            });
            result.PlotAreaBackground = OxyColors.WhiteSmoke;
            result.Background = OxyColors.White;

            var aTime = new LinearAxis()
            {
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Solid,
                MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211),
                Position = AxisPosition.Bottom,
                AxisTitleDistance = 0,
                TextColor = OxyColors.Blue,
                Title = $"{Properties.Resources.Time}, {Properties.Resources.Ns}"
            };
            result.Axes.Add(aTime);

            var list = new List<Tuple<IPulseSource, OxyColor, bool>>()
            {
                new Tuple<IPulseSource, OxyColor, bool>(source, color, false),
            };
            if (source is IComplexPulse complex)
            {

                foreach (var c in this._channels.Where(i => i.IsEnabled && i.IsChecked))
                {
                    // Takes the earliest pulse on that channel whose TimeOfArrival differs from
                    // this one by less than 640 after the 10^6 scaling: a difference of 0.0005
                    // scales to 500 and matches, while 0.0007 scales to 700 and does not. A
                    // channel with no such pulse adds no trace.
                    var target = complex.Owner.Owner.Where(o => o.Number == c.Number).SelectMany(o => o).OrderBy(p => p.TimeOfArrival).FirstOrDefault(p => Math.Abs(p.TimeOfArrival - complex.TimeOfArrival) * ShapeWindowPlot.msfactor < 640);
                    if (target is IPulseSource pulse)
                    {
                        list.Add(new Tuple<IPulseSource, OxyColor, bool>(pulse, c.Color, true));
                    }
                }
                // Vertical markers go at TimeDelay × 10 and at that plus Duration: a delay of 3
                // and a duration of 50 put them at x 30 and 80.
                result.Annotations.Add(GetAnnotation(complex.TimeDelay * 10, color, 1.1));
                result.Annotations.Add(GetAnnotation((complex.TimeDelay * 10) + complex.Duration, color, 1.1));
            }

            var index = 0;
            // Each distinct unit string gets its own left axis, keyed by that string, on
            // successive tiers. A main trace in volts plus an overlay in dBm yields two axes, tier
            // 0 and tier 1, and each series binds to its axis through YAxisKey.
            foreach (var pair in list.GroupBy(i => this.GetUnits(i.Item1)))
            {
                var yAmplitude = new LinearAxis()
                {
                    PositionTier = index,
                    Key = pair.Key,
                    Position = AxisPosition.Left,
                    MajorGridlineStyle = LineStyle.Solid,
                    MinorGridlineStyle = LineStyle.Solid,
                    MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211),
                    TextColor = OxyColors.Red,
                    Title = $"{Properties.Resources.Amplitude}, {pair.Key}"
                };
                result.Axes.Add(yAmplitude);
                foreach (var pare in pair)
                {
                    result.Series.Add(ShapeWindowPlot.AddOnePulse(pare.Item1, pare.Item2, pare.Item3, pair.Key, result));
                }
                index++;
            }
            return result;
        }

        private static LineSeries AddOnePulse(IPulseSource source, OxyColor color, bool additional, string yAxisKey, PlotModel model)
        {
            var c = source as IComplexPulse;
            // The sampling period comes from the channel's owner; without that owner chain it
            // defaults to 10, which also sets the X step.
            var sampling = c?.Owner?.Owner?.WaveformSamplingPeriod ?? 10d;
            var line = new FilteredLine(color)
            {
                YAxisKey = yAxisKey,
            };
            // The main trace is drawn at thickness 2 and overlays at 1.
            if (additional)
            {
                line.StrokeThickness = 1;
            }
            else
            {
                line.StrokeThickness = 2;
            }
            if (c?.Owner != null)
            {
                // Channel numbers are shown one-based.
                line.Title = $"{Properties.Resources.Channel} {(c.Owner.Number + 1)}";
            }
            var index = 0d;
            line.TrackerFormatString = "{1}: {2:0}\n{3}: {4:0.000}";
            var sens = 1d;
            var convertVtoNcs = false;
            var amplitudeFactor = 1d;
            if (c != null && c.Owner != null)
            {
                convertVtoNcs = c.Owner.IsHF;
                sens = c.Owner.Sens;
                amplitudeFactor = PulseUnitTools.GetAmpFactor(c.Owner.MeasurementType, Properties.Settings.Default.ConvertVToNC, !convertVtoNcs);
            }
            if (c != null)
            {
                model.Annotations.Add(ShapeWindowPlot.GetAnnotation(c.TimeDelay * 10, color, 1.1));
                model.Annotations.Add(ShapeWindowPlot.GetAnnotation((c.TimeDelay * 10) + c.Duration, color, 1.1));
            }

            // Only HF channels get an estimated frequency in the legend, rounded to one decimal,
            // and only when the estimate is a number.
            if (c?.Owner?.IsHF == true)
            {
                var frequency = PulseFrequencyCalculator.GetFrequencyMhz(source.Points.Select(p => (double)p.Y).ToArray(), sampling, true);

                if (!double.IsNaN(frequency))
                {
                    line.Title += $" (F~{Math.Round(frequency, 1)} {Properties.Resources.MHZ})";
                }
            }

            // X advances by the sampling period from 0, so with sampling 10 the points sit at 0,
            // 10, 20. Y is scaled by Sens only when the channel is HF and ConvertVToNC is on, then
            // by the amplitude factor: a sample of 0.5 with Sens 2 and factor 1 becomes 1.0.
            foreach (var point in source.Points)
            {
                // The samples are floats (ADCPoint); the scaled level is a double.
                double corrected = point.Y;
                if (convertVtoNcs && Properties.Settings.Default.ConvertVToNC)
                {
                    corrected *= sens;
                }
                line.Points.Add(new DataPoint(index, corrected * amplitudeFactor));
                index += sampling;
            }
            return line;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Closing and then reopening makes the popup show again even when it is already open.
            this.popup.IsOpen = false;
            this.popup.IsOpen = true;
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Rebuilding from scratch lets the current check states decide which overlays
                // appear.
                this.plot.Model = this.GetModel(this._source, this._color);
            }
            catch
            {

            }
        }

        public void Dispose()
        {
            this._source = null;
        }
    }

}
