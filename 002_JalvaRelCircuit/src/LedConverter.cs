/*
 * Turns a bound Color value into a WPF brush that draws a round, LED-like indicator. Convert
 * builds a radial gradient from a lightened centre to the pure colour at the edge, and any
 * non-Color value gives plain gray. InterpolateColors blends each channel and ToByte clamps it.
 * Conversion works in one direction only.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows.Media;

namespace JalvaRel.Circuit
{
    sealed class LedConverter : IValueConverter
    {
        // Этот метод срабатывает при попытке отображения зависимости
        // из модели данных в приложении.
        public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            var roundColor = Colors.Gray;

            if (value is Color)
            {
                roundColor = (Color)value;
                // The centre stop at offset 0 is the colour moved 30% of the way toward white, so
                // a channel of 55 becomes about 115 (55 + 200 × 0.3).
                var roundBrush = new RadialGradientBrush
                {
                    Opacity = 0.95,
                    GradientStops = {new GradientStop(InterpolateColors(roundColor, Colors.White, 0.3), 0),
                            new GradientStop(roundColor, 1)}
                };

                return roundBrush;
            }

            return Brushes.Gray;
        }

        public static Color InterpolateColors(Color color1, Color color2, double percentage)
        {
            double a1 = (double)color1.A / 255, r1 = (double)color1.R / 255, g1 = (double)color1.G / 255, b1 = (double)color1.B / 255;
            double a2 = (double)color2.A / 255, r2 = (double)color2.R / 255, g2 = (double)color2.G / 255, b2 = (double)color2.B / 255;

            // A percentage of 0 returns color1 and 1 returns color2. Alpha is blended like the
            // other channels.
            var a = ToByte((a1 + (a2 - a1) * percentage) * 255);
            var r = ToByte((r1 + (r2 - r1) * percentage) * 255);
            var g = ToByte((g1 + (g2 - g1) * percentage) * 255);
            var b = ToByte((b1 + (b2 - b1) * percentage) * 255);
            return Color.FromArgb(a, r, g, b);
        }

        public static byte ToByte(double value)
        {
            // Clamping first keeps Convert.ToByte from throwing OverflowException. It then rounds
            // to the nearest whole number, with halves going to the even one.
            if (value > 255) value = 255;
            if (value < 0) value = 0;
            return System.Convert.ToByte(value);
        }

        // Этот метод срабатывает при задании свойств в самом приложении.
        // В нашем случае он нам не нужен.
        public Object ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            // Any binding that writes back to the source would hit this exception, so the binding
            // has to stay one-way.
            throw new NotImplementedException();
        }
    }
}
