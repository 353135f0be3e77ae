/*
 * Keeps two inner sliders, lower and upper, in step with four double dependency properties. A
 * change to any property copies the shared range and both values into the sliders under _sync. A
 * thumb move comes back through the slider handlers, which clamp it against the other bound and
 * write the property, re-running Changed. ValueChanged is raised only for LowerValue and
 * UpperValue.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace CustomControls.WPF.Theme.Silver
{
    /// <summary>
    /// Picks a range LowerValue..UpperValue within Minimum..Maximum with two sliders; the lower one
    /// stops at UpperValue and the upper one at LowerValue. ValueChanged follows every change of
    /// either bound, set in code or by the sliders.
    /// </summary>
    public partial class DoubleSlider : UserControl
    {
        /// <summary>
        /// The defaults give the range 0..1, with the two bounds at its ends.
        /// </summary>
        public static readonly DependencyProperty MinimumProperty = Register("Minimum", 0d);
        public static readonly DependencyProperty MaximumProperty = Register("Maximum", 1d);
        public static readonly DependencyProperty LowerValueProperty = Register("LowerValue", 0d);
        public static readonly DependencyProperty UpperValueProperty = Register("UpperValue", 1d);

        /// <summary>
        /// Set while Changed writes into the sliders. Without it, their ValueChanged handlers would
        /// write those values back into the properties partway through the update.
        /// </summary>
        private bool _sync;

        public DoubleSlider()
        {
            InitializeComponent();
        }

        public event EventHandler ValueChanged;

        public double Minimum
        {
            get => (double)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public double Maximum
        {
            get => (double)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public double LowerValue
        {
            get => (double)GetValue(LowerValueProperty);
            set => SetValue(LowerValueProperty, value);
        }

        public double UpperValue
        {
            get => (double)GetValue(UpperValueProperty);
            set => SetValue(UpperValueProperty, value);
        }

        private static DependencyProperty Register(string name, double value)
        {
            // Every property binds two-way by default and shares Changed, so any change refreshes
            // both sliders in full.
            return DependencyProperty.Register(name, typeof(double), typeof(DoubleSlider),
                new FrameworkPropertyMetadata(value, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, Changed));
        }

        private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var slider = (DoubleSlider)d;
            slider._sync = true;
            try
            {
                // The range is set before the values because a WPF Slider clamps Value to
                // Minimum..Maximum, so values set first would be cut to the old range. A bound
                // outside the range is shown clamped on its slider, while the property keeps its
                // own value.
                slider.lower.Minimum = slider.upper.Minimum = slider.Minimum;
                slider.lower.Maximum = slider.upper.Maximum = slider.Maximum;
                slider.lower.Value = slider.LowerValue;
                slider.upper.Value = slider.UpperValue;
            }
            finally
            {
                slider._sync = false;
            }
            if (e.Property == LowerValueProperty || e.Property == UpperValueProperty)
            {
                slider.ValueChanged?.Invoke(slider, EventArgs.Empty);
            }
        }

        private void lower_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_sync)
            {
                // For example, with LowerValue 0.3 and UpperValue 0.6, dragging the lower thumb to
                // 0.8 sets LowerValue to 0.6. Changed then moves the thumb back to 0.6.
                LowerValue = Math.Min(lower.Value, UpperValue);
            }
        }

        private void upper_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_sync)
            {
                // The upper thumb stops at LowerValue in the same way.
                UpperValue = Math.Max(upper.Value, LowerValue);
            }
        }
    }
}
