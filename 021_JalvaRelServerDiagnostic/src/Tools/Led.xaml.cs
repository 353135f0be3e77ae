/*
 * Draws an LED-like indicator. Led exposes a Color dependency property, and LedConverter turns a
 * Color into a radial brush whose centre is that color blended 30% toward white and whose edge is
 * the color itself.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Resources;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Логика взаимодействия для Led.xaml
    /// </summary>
    public partial class Led : UserControl
    {
        public Led()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Defaults to gray when no color is set.
        /// </summary>
        public static readonly DependencyProperty ColorProperty = DependencyProperty.Register("Color", typeof(Color), typeof(Led), new FrameworkPropertyMetadata(Colors.Gray));

        public Color Color
        {
            get
            {
                return (Color)GetValue(ColorProperty);
            }
            set
            {
                SetValue(ColorProperty, value);
            }
        }
    }

    public class LedConverter : IValueConverter
    {
        /// <summary>
        /// Any value that is not a Color yields the plain gray brush; the gradient brush is 95%
        /// opaque.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var c = Colors.Gray;
            if (value is Color)
            {
                c = (Color)value;
                return new RadialGradientBrush
                {
                    Opacity = 0.95,
                    GradientStops =
                    {
                        new GradientStop(InterpolateColors(c, Colors.White, 0.3), 0),
                        new GradientStop(c, 1)
                    }
                };
            }
            return Brushes.Gray;
        }

        /// <summary>
        /// Blends each channel, alpha included, linearly from color1 (percentage 0) to color2
        /// (percentage 1). Example: red 200 blended 0.3 toward white's 255 gives 200 + 55 × 0.3 =
        /// 216.5, which Convert.ToByte rounds to even, giving 216.
        /// </summary>
        public static Color InterpolateColors(Color color1, Color color2, double percentage)
        {
            byte a, r, g, b;
            double _a1, _r1, _g1, _b1;
            double _a2, _r2, _g2, _b2;

            _a1 = color1.A / 255.0;
            _r1 = color1.R / 255.0;
            _g1 = color1.G / 255.0;
            _b1 = color1.B / 255.0;

            _a2 = color2.A / 255.0;
            _r2 = color2.R / 255.0;
            _g2 = color2.G / 255.0;
            _b2 = color2.B / 255.0;

            a = ToByte((_a1 + (_a2 - _a1) * percentage) * 255);
            r = ToByte((_r1 + (_r2 - _r1) * percentage) * 255);
            g = ToByte((_g1 + (_g2 - _g1) * percentage) * 255);
            b = ToByte((_b1 + (_b2 - _b1) * percentage) * 255);

            return Color.FromArgb(a, r, g, b);
        }

        /// <summary>
        /// Clamps to 0–255 so percentages outside 0–1 cannot make Convert.ToByte overflow;
        /// fractions round to nearest, ties to even.
        /// </summary>
        public static byte ToByte(double value)
        {
            if (value > 255) value = 255;
            if (value < 0) value = 0;
            return System.Convert.ToByte(value);
        }

        /// <summary>
        /// Conversion is one-way only.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

}
