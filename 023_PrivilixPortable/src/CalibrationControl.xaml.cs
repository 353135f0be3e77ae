/*
 * Displays one channel's calibration reading and computes its sensitivity scale. Changes to Value,
 * PulseCount or Ncls recompute everything. The panel is dimmed and disabled when the calibration
 * is missing, disabled or not HF. Otherwise it is coloured by pulse count and amplitude match, and
 * the computed scale is written back into Value. Two buttons only raise UploadNeeded and
 * BaseNeeded for the host to handle.
 */
using JalvaRel.Data;
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;


namespace Privilix.Portable
{
    /// <summary>
    /// Логика взаимодействия для CalibrationControl.xaml
    /// </summary>
    public partial class CalibrationControl : UserControl
    {
        public CalibrationControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Channel and Title have no change callback, so altering them does not recompute the
        /// display.
        /// </summary>
        public static readonly DependencyProperty ChannelProperty = DependencyProperty.Register(
            "Channel",
            typeof(uint),
            typeof(CalibrationControl),
            new PropertyMetadata((uint)0));

        public uint Channel
        {
            get { return (uint)GetValue(ChannelProperty); }
            set { SetValue(ChannelProperty, value); }
        }

        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
"Title",
typeof(string),
typeof(CalibrationControl), new PropertyMetadata(string.Empty));

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
"Value",
 typeof(Privilix.Portable.Calibration.DevicePDCalibration),
 typeof(CalibrationControl), new PropertyMetadata(null, new PropertyChangedCallback(PropertyChangedCallback)));

        public Privilix.Portable.Calibration.DevicePDCalibration Value
        {
            get { return (Portable.Calibration.DevicePDCalibration)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        /// <summary>
        /// The expected pulse count; a reading needs at least 75% of it, 225 for the default 300,
        /// before a scale is computed.
        /// </summary>
        public static readonly DependencyProperty PulseCountProperty = DependencyProperty.Register(
              "PulseCount",
              typeof(int),
              typeof(CalibrationControl),
              new PropertyMetadata(300, new PropertyChangedCallback(PropertyChangedCallback)));

        public int PulseCount
        {
            get { return (int)GetValue(PulseCountProperty); }
            set { SetValue(PulseCountProperty, value); }
        }

        /// <summary>
        /// The target amplitude that the scale maps the measured volts onto, and the reference for
        /// the 10% match test.
        /// </summary>
        public static readonly DependencyProperty NclsProperty = DependencyProperty.Register(
                            "Ncls",
                            typeof(double),
                            typeof(CalibrationControl),
                            new PropertyMetadata(25d, new PropertyChangedCallback(PropertyChangedCallback)));

        public double Ncls
        {
            get { return (double)GetValue(NclsProperty); }
            set { SetValue(NclsProperty, value); }
        }

        private static void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CalibrationControl ctrl = d as CalibrationControl;
            if (ctrl == null)
                return;

            ctrl.PropertyChangedCallback();
        }

        /// <summary>
        /// Vertical gradient from the state colour to white.
        /// </summary>
        private LinearGradientBrush GetBrush(Color c)
        {
            return new LinearGradientBrush(c, Colors.White, 90);
        }

        /// <summary>
        /// A plain property defaulting to 10240, not a dependency property, so setting it triggers
        /// no recalculation.
        /// </summary>
        private int _selectedLenght = 10240;

        public int SelectedLenght
        {
            get { return _selectedLenght; }
            set { _selectedLenght = value; }
        }


        private void PropertyChangedCallback()
        {
            try
            {

                // These stay at zero when the calibration is disabled, and the scale also stays
                // zero when there are too few pulses, so the text then shows zeros.
                double rmsVolts = 0;

                double scale = 0;

                double count = 0;

                double rmsVoltsNc = 0;

                if (Value == null || !Value.IsEnabled || !Value.IsHf)
                {
                    root.Opacity = 0.5;
                    border.Background = GetBrush(Colors.LightGray);

                    root.IsEnabled = false;
                }
                else
                {
                    root.IsEnabled = true;
                    root.Opacity = 1;

                    rmsVolts = Value.Amplitude;

                    count = Value.Count;

                    rmsVoltsNc = Value.AmplitudeNc;

                    // With the defaults, 240 pulses pass the 225 threshold. An amplitude of 0.5 V
                    // gives a scale of 25 / 0.5 = 50. An AmplitudeNc of 24 is within 2.5 of 25, so
                    // the panel turns green, while 22 would turn it yellow. An amplitude of 0
                    // yields an infinite scale rather than an exception.
                    if (Value.Count >= PulseCount * 0.75)
                    {
                        scale = Ncls / rmsVolts;

                        Value.Scale = scale;

                        double percent = Ncls * 0.1;

                        if (Math.Abs(Ncls - rmsVoltsNc) < percent)
                        {
                            border.Background = GetBrush(Colors.LightGreen);
                        }
                        else
                        {
                            border.Background = GetBrush(Colors.Yellow);
                        }
                    }
                    else
                    {
                        // With too few pulses the panel turns pink, and the scale stays 0 and is
                        // not written to Value.
                        border.Background = GetBrush(Colors.Pink);
                    }
                }

                // Builds three lines: amplitude in volts and Ncls, pulse count per second, and the
                // scale rounded to two places. Any exception above leaves the previous text and
                // colours in place.
                var sb = new StringBuilder();
                sb.AppendLine($"{JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Amplitude}{Environment.NewLine}{rmsVolts.SmartRound()} {JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Volts}/{rmsVoltsNc.SmartRound()} {JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Ncls}");
                sb.AppendLine($"{JalvaRel.Server.Diagnostic.Tools.Properties.Resources.PulseCount}{Environment.NewLine}{count} {JalvaRel.Server.Diagnostic.Tools.Properties.Resources.PulsePerSec}");
                sb.Append($"{Privilix.Portable.Properties.Resources.Sensitivity}{Environment.NewLine}{Math.Round(scale, 2)} {Privilix.Portable.Properties.Resources.SensitivityUnits}");
                text.Text = sb.ToString();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Raised with this control as sender; the upload itself is left to subscribers.
        /// </summary>
        public event EventHandler UploadNeeded;

        private void upload_Click(object sender, RoutedEventArgs e)
        {
            UploadNeeded?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Likewise only notifies subscribers when the base button is clicked.
        /// </summary>
        public event EventHandler BaseNeeded;

        private void base_Click(object sender, RoutedEventArgs e)
        {
            BaseNeeded?.Invoke(this, new EventArgs());
        }
    }
}
