/*
 * A WPF value converter that turns a TimeDetermineType value into the matching resource display
 * string for a binding. Any other input passes through unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace JalvaRel.Server.Diagnostic.Charts
{
    class LocationMethodConverter : IValueConverter
    {
        //  для локации

        #region Implementation of IValueConverter

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Values of other types, including null, skip the switch and are returned as they are.
            if (value is Data.RFM.TimeDetermineType)
            {
                var v = (Data.RFM.TimeDetermineType)value;
                switch (v)
                {
                    case Data.RFM.TimeDetermineType.Raw:
                        return Tools.Properties.Resources.Method_Raw;
                    case Data.RFM.TimeDetermineType.RawAndFiltered:
                        return Tools.Properties.Resources.Method_RafFlt;
                    case Data.RFM.TimeDetermineType.RawAndCWT:
                        return Tools.Properties.Resources.Method_RawAndCwt;
                    case Data.RFM.TimeDetermineType.CWT:
                        return Tools.Properties.Resources.Method_CWT;
                    case Data.RFM.TimeDetermineType.TOA:
                        return Tools.Properties.Resources.Method_TOA;
                    // Enum values without a case here are returned unchanged instead of as text.
                    default:
                        return value;
                }
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Writing back to the source throws, so the binding must be one-way.
            throw new NotImplementedException();
        }

        #endregion
    }

}
