/*
 * A binding converter that returns Visible when the bound value is null and Collapsed for any
 * non-null value.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace JalvaRel.Server.Diagnostic.Charts
{
    class NullToVisibilityConverter : IValueConverter
    {
        #region Implementation of IValueConverter

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return Visibility.Visible;
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Converting back is not supported, so use this converter only in one-way bindings.
            throw new NotImplementedException();
        }

        #endregion
    }
}
