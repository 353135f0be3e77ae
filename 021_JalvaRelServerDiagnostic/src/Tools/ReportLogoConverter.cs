/*
 * Value converter that ignores its input and returns the same pack resource path to an image in
 * this assembly every time; converting back throws.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using JalvaRel.Data;
using JalvaRel.Server.Diagnostic.Tools.Properties;

namespace JalvaRel.Server.Diagnostic.Tools
{
    sealed class ReportLogoConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return "/JalvaRel.Server.Diagnostic.Tools;component/Images/invadimrus.png";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
