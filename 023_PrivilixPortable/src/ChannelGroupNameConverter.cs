/*
 * WPF value converter that turns a boolean into one of two resource strings: true gives PDL_D1C,
 * while false, null or any non-bool value gives PDL_D1CD2. ConvertBack always throws.
 */
using System;
using System.Windows.Data;


namespace Privilix.Portable
{
    internal sealed class ChannelGroupNameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (value is bool && (bool)value)
                ? Properties.Resources.PDL_D1C
                : Properties.Resources.PDL_D1CD2;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
