/*
 * Binding converter that turns a zero-based Int32 channel index into a one-based label, and only
 * works in that direction.
 */
using System;
using System.Windows.Data;

namespace Privilix.Portable
{
    class ChannelNameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is Int32)
            {
                var val = (Int32)value;

                // Index 2, for example, becomes the localized Channel text followed by 3.
                return String.Format("{0} {1}", Properties.Resources.Channel, val + 1);
            }
            // Any value that is not an Int32, including null, gives null.
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
