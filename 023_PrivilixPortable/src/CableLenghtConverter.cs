/*
 * Formats a time value in nanoseconds as a cable length label in meters, followed by the original
 * nanoseconds. Five fixed values map to preset lengths. Any other value is converted using a
 * propagation delay computed once for a short factor of 2. Only the forward direction is
 * supported.
 */
using Privilix.Portable.Properties;
using System;
using System.Windows.Data;

namespace Privilix.Portable
{
    /// <summary>
    /// Конвертер длины в расстояние
    /// </summary>
    sealed class CableLenghtConverter : IValueConverter
    {
        private double _nspm;

        /// <summary>
        /// Nanoseconds per meter at the speed of light divided by shortFactor; for 2 this is 2 /
        /// 2.99792458e8 s, about 6.671 ns per meter.
        /// </summary>
        private static double GetNsPerMeter(double shortFactor)
        {
            return (1 / (2.99792458 * Math.Pow(10, 8) / shortFactor)) * Math.Pow(10, 9);
        }

        public CableLenghtConverter()
        {
            _nspm = GetNsPerMeter(2);
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var v = value as IConvertible;

            if (v == null)
                return value;

            double val = (v.ToDouble(culture));
            // The value is truncated to int for the switch, so 5120.7 still matches the 5120 case.
            int vInt = (int)val;

            switch (vInt)
            {
                case 5120:
                    return $"350 {JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Meter} ({val:0} {JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Ns})";
                case 10240:
                    return $"700 {JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Meter} ({val:0} {JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Ns})";
                case 20480:
                    return $"1500 {JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Meter} ({val:0} {JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Ns})";
                case 40960:
                    return $"3000 {JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Meter} ({val:0} {JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Ns})";
                case 81920:
                    return $">3000 {JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Meter} ({val:0} {JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Ns})";
                default:
                    {
                        // Halves the time, divides by ns per meter, then rounds to the nearest
                        // hundred. For 4000, 2000 / 6.671 ≈ 299.8 rounds to 300 and stays 300,
                        // giving 300 with the meter unit followed by 4000 with the ns unit.
                        double value1 = Math.Round(val / 2 / _nspm);

                        value1 = Math.Round(value1 / 100, 0) * 100;

                        return $"{value1} {JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Meter} ({val:0} {JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Ns})";
                    }
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
