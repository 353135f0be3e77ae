/*
 * A WPF value converter that flips the sign of a float angle for display, and flips it back when
 * edited text is parsed, so the bound value and the shown value differ only in sign.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace JalvaRel.Devices.TDMM3V2
{
    class AngleAbsConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {           

            // Values that are not floats pass through as they are, so a null or an int binding
            // shows unchanged.
            if (value is float)
            {
                float val = (float)value;

                return val * -1F;
            }

            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                if (value is string)
                {
                    return float.Parse((string)value, culture) * -1F;
                }
            }
            catch { }

            // Input that is not a string, and any text that fails to parse in the given culture,
            // both end here and hand null back to the binding.
            return null;
        }
    }
}
