/*
 * Rounds any IConvertible to one decimal when it is below 1, and to a whole number otherwise,
 * using banker's rounding: 0.46 gives 0.5, 12.6 gives 13 and 2.5 gives 2. Other values pass
 * through unchanged, and ConvertBack throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace JalvaRel.Server.Diagnostic.Tools
{
    sealed class PercentConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            IConvertible dValue = value as IConvertible;
            if (dValue == null) return value;
            double d = dValue.ToDouble(culture);
            if (d < 1)
                return Math.Round(d, 1);
            return Math.Round(d);
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
