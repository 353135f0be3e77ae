// Stand-in for MahApps.Metro.Controls.RangeSlider (MahApps.Metro, not served): a range of LowerValue..UpperValue kept
// within Minimum..Maximum, raising LowerValueChanged/UpperValueChanged when either end moves (a plain control, no thumbs).
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class RangeSlider : Control
    {
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(nameof(Minimum), typeof(double),
            typeof(RangeSlider), new PropertyMetadata(0.0, OnLimitChanged));

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(nameof(Maximum), typeof(double),
            typeof(RangeSlider), new PropertyMetadata(100.0, OnLimitChanged));

        public static readonly DependencyProperty LowerValueProperty = DependencyProperty.Register(nameof(LowerValue), typeof(double),
            typeof(RangeSlider), new PropertyMetadata(0.0, OnLowerValueChanged, CoerceValue));

        public static readonly DependencyProperty UpperValueProperty = DependencyProperty.Register(nameof(UpperValue), typeof(double),
            typeof(RangeSlider), new PropertyMetadata(100.0, OnUpperValueChanged, CoerceValue));

        public event RoutedPropertyChangedEventHandler<double> LowerValueChanged;

        public event RoutedPropertyChangedEventHandler<double> UpperValueChanged;

        public double Minimum { get => (double)this.GetValue(MinimumProperty); set => this.SetValue(MinimumProperty, value); }

        public double Maximum { get => (double)this.GetValue(MaximumProperty); set => this.SetValue(MaximumProperty, value); }

        public double LowerValue { get => (double)this.GetValue(LowerValueProperty); set => this.SetValue(LowerValueProperty, value); }

        public double UpperValue { get => (double)this.GetValue(UpperValueProperty); set => this.SetValue(UpperValueProperty, value); }

        private static void OnLimitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(LowerValueProperty);
            d.CoerceValue(UpperValueProperty);
        }

        /// <summary>
        /// Each end is held only within Minimum..Maximum. Unlike MahApps, LowerValue is not kept at
        /// or below UpperValue. Because this class derives from Control rather than RangeBase,
        /// Maximum is not coerced to at least Minimum. So Minimum 10 with Maximum 5 pins both ends
        /// to 5.
        /// </summary>
        private static object CoerceValue(DependencyObject d, object value)
        {
            var slider = (RangeSlider)d;
            return Math.Min(Math.Max((double)value, slider.Minimum), slider.Maximum);
        }

        private static void OnLowerValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var slider = (RangeSlider)d;
            slider.LowerValueChanged?.Invoke(slider, new RoutedPropertyChangedEventArgs<double>((double)e.OldValue, (double)e.NewValue));
        }

        private static void OnUpperValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var slider = (RangeSlider)d;
            slider.UpperValueChanged?.Invoke(slider, new RoutedPropertyChangedEventArgs<double>((double)e.OldValue, (double)e.NewValue));
        }
    }
}
