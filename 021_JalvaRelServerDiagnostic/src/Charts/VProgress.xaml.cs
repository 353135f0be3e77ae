/*
 * Draws a vertical progress bar whose filled height and percent label follow Value. A change to
 * Value queues a redraw on the Dispatcher. The redraw maps Value from the Minimum..Maximum range
 * onto the control's current height and moves a marker to the top of the bar.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using JalvaRel.Server.Diagnostic.Tools.Properties;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// Interaction logic for VProgress.xaml
    /// </summary>
    public partial class VProgress : UserControl
    {
        public VProgress()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Linear mapping from [min, max] to [minScale, maxScale]. For example, 25 in 0..100 onto
        /// 0..200 gives 50.
        /// </summary>
        static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            return minScale + ((value - min) / (max - min) * (maxScale - minScale));
        }

        public double Value
        {
            get => (double)GetValue(ValueProperty);

            set => SetValue(ValueProperty, value);
        }

        private static void ValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The redraw is queued on the dispatcher instead of running inside the property
            // callback.
            if (d is VProgress control)
                control.Dispatcher.BeginInvoke(control.ValueChanged);
        }

        internal void ValueChanged()
        {
            try
            {
                // Uses root.ActualHeight, which stays 0 until the control has been laid out.
                rect.Height = Scale(Value, Minimum, Maximum, 0, root.ActualHeight);

                text.Text = $"{Value:0}%";
                // The top margin equals the unfilled height plus 4, which moves the marker down
                // with the top edge of the bar.
                poly.Margin = new Thickness(-2.5, root.ActualHeight - rect.Height + 4, 0, 0);
            }
            catch {
                // ignored
            }
        }

        public double MaxKeepSeconds
        {
            get => _maxKeepSeconds;
            set => _maxKeepSeconds = value;
        }

        public double Minimum { get; set; }

        public double Maximum { get; set; }


        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(double), typeof(VProgress),
                new FrameworkPropertyMetadata((double)0, ValueChanged));

        private double _maxKeepSeconds = 20;
    }
}
