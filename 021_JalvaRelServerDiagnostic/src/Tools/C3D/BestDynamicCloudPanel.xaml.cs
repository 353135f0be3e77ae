/*
 * Maps a bound number linearly as slope times value plus B and clamps the result to the range Min
 * to Max, for use as a WPF value converter. The converter parameter can override the slope M for a
 * single binding, and ConvertBack undoes only the linear step.
 */
using MahApps.Metro.Controls;
using System;
using System.Windows;
using System.Windows.Data;

namespace JalvaRel.Server.Diagnostic.Tools.C3D
{
    internal class LinearConverterMinMax : IValueConverter
    {
        public double B { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }
        public double M { get; set; }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A parameter that converts to a number replaces M; for example, parameter "2" with B
            // = 1 and value 3 gives 7, which Max = 5 then clamps to 5.
            double m = GetDoubleValue(parameter, M);
            double v = GetDoubleValue(value, 0);
            return Math.Min(Math.Max(m * v + B, Min), Max);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            double m = GetDoubleValue(parameter, M);
            double v = GetDoubleValue(value, 0);
            // This step does not clamp, so a value that Convert clamped does not convert back to
            // its starting value.
            return (v - B) / m;
        }


        private double GetDoubleValue(object parameter, double defaultValue)
        {
            double m;
            if (parameter != null)
            {
                try
                {
                    // Invariant culture makes "0.5" parse the same way in every locale, and any
                    // conversion failure falls back to the default.
                    m = System.Convert.ToDouble(parameter, System.Globalization.CultureInfo.InvariantCulture);
                }
                catch
                {
                    m = defaultValue;
                }
            }
            else
                m = defaultValue;
            return m;
        }
    }
}
