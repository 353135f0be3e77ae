/*
 * Shows a DoubleSlider and maps four DateTime dependency properties onto it as tick offsets from
 * Minimum. Any change to one of them rewrites all of the inner slider's numbers inside Changed,
 * with _sync set so that the echo the inner slider raises is ignored. Moves made on the inner
 * slider come back through Range_ValueChanged as dates. ValueChanged is raised only when
 * LowerValue or UpperValue changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace CustomControls.WPF.Theme.Silver
{
    /// <summary>
    /// A DoubleSlider over dates: it picks LowerValue..UpperValue within Minimum..Maximum (the inner
    /// slider counts ticks from Minimum). ValueChanged follows every change of either bound.
    /// </summary>
    public class DateRangeSlider : UserControl
    {
        public static readonly DependencyProperty MinimumProperty = Register("Minimum");
        public static readonly DependencyProperty MaximumProperty = Register("Maximum");
        public static readonly DependencyProperty LowerValueProperty = Register("LowerValue");
        public static readonly DependencyProperty UpperValueProperty = Register("UpperValue");

        private readonly DoubleSlider _range = new DoubleSlider();
        /// <summary>
        /// True while Changed writes into _range. The inner slider raises ValueChanged after each
        /// of those assignments, and writing dates back at that point would read bounds not yet
        /// updated.
        /// </summary>
        private bool _sync;

        public DateRangeSlider()
        {
            Content = _range;
            _range.ValueChanged += Range_ValueChanged;
        }

        public event EventHandler ValueChanged;

        public DateTime Minimum
        {
            get => (DateTime)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public DateTime Maximum
        {
            get => (DateTime)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public DateTime LowerValue
        {
            get => (DateTime)GetValue(LowerValueProperty);
            set => SetValue(LowerValueProperty, value);
        }

        public DateTime UpperValue
        {
            get => (DateTime)GetValue(UpperValueProperty);
            set => SetValue(UpperValueProperty, value);
        }

        private static DependencyProperty Register(string name)
        {
            // All four properties start at default(DateTime), bind two-way by default and share
            // Changed, so any single change re-maps the whole range.
            return DependencyProperty.Register(name, typeof(DateTime), typeof(DateRangeSlider),
                new FrameworkPropertyMetadata(default(DateTime), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, Changed));
        }

        private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var slider = (DateRangeSlider)d;
            slider._sync = true;
            try
            {
                slider._range.Minimum = 0;
                // For example, with Maximum one day after Minimum the inner Maximum is
                // 864,000,000,000 ticks, and a LowerValue six hours after Minimum becomes
                // 216,000,000,000. Offsets are held as double, which stays exact up to 2^53 ticks,
                // about 28 years.
                slider._range.Maximum = (slider.Maximum - slider.Minimum).Ticks;
                slider._range.LowerValue = (slider.LowerValue - slider.Minimum).Ticks;
                slider._range.UpperValue = (slider.UpperValue - slider.Minimum).Ticks;
            }
            finally
            {
                slider._sync = false;
            }
            // Minimum and Maximum changes shift the inner numbers but raise no ValueChanged.
            if (e.Property == LowerValueProperty || e.Property == UpperValueProperty)
            {
                slider.ValueChanged?.Invoke(slider, EventArgs.Empty);
            }
        }

        private void Range_ValueChanged(object sender, EventArgs e)
        {
            if (!_sync)
            {
                // The double tick counts are truncated back to whole ticks. Writing LowerValue
                // re-runs Changed, which raises ValueChanged. UpperValue is then written too, but
                // it raises nothing if its value is unchanged.
                LowerValue = Minimum.AddTicks((long)_range.LowerValue);
                UpperValue = Minimum.AddTicks((long)_range.UpperValue);
            }
        }
    }
}
