/*
 * Binding converter that ignores its input and always returns the same pack-relative path to a
 * logo image in the application's assembly; ConvertBack throws NotSupportedException, so it works
 * for one-way bindings only.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;

namespace Privilix.Portable.Reporting
{
    public class ReportLogoConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            return "/Privilix.Portable;component/Images/invadimrus.png";
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
