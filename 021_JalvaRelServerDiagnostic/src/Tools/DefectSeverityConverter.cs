/*
 * Turns a PdDefectSeverity into a localized resource string when the binding gives no parameter,
 * or into a brush when any parameter is given. High maps to red, Normal to orange, and every other
 * severity to green. Values that are not a severity are returned unchanged, and ConvertBack
 * throws, so only one-way bindings work.
 */
using System;
using JalvaRel.PdExpert;

namespace JalvaRel.Server.Diagnostic.Tools
{
    using System.Windows.Data;
    using System.Windows.Media;

    sealed class DefectSeverityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is PdDefectSeverity sev)
            {
                switch (sev)
                {
                    default:
                        return parameter == null ? Properties.Resources.PD_NotDangerous : Brushes.Green;
                    case PdDefectSeverity.Normal:                        
                        return parameter == null ? Properties.Resources.PD_LightDefect : Brushes.Orange;
                    case PdDefectSeverity.High:
                        return parameter == null ? Properties.Resources.PD_Dangerous : Brushes.Red;
                }
            }
            return value;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
