/*
 * WPF value converters for satellite display bindings. One maps an activity flag to a brush. The
 * other prefixes a value with a GPS or GLONASS label chosen by the converter parameter. Both are
 * one-way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows;
using System.Windows.Media;

namespace Privilix.Portable
{
    internal sealed class SatelliteActiveConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a boxed true gives green; false, null or any non-bool value falls through to
            // gold.
            if (value is bool && (bool)value)
            {
                return Brushes.Green;
            }
            return Brushes.Gold;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    internal sealed class SateliteGroupConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (parameter == null)
            {
                return value;
            }
            // Convert.ToInt32 also accepts a string parameter from XAML, so "0" selects the GPS
            // label and any other number, e.g. "1", selects GLONASS.
            if (System.Convert.ToInt32(parameter) == 0)
            {
                return string.Format("{0}: {1}", Properties.Resources.GPS, value);
            }
            else
            {
                return string.Format("{0}: {1}", Properties.Resources.GLONASS, value);
            }
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
