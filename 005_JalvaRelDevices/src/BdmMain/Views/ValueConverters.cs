/*
 * One-way WPF converters that turn serial baud-rate and parity enum values into display strings.
 * An input of another type, or an enum value not listed, yields an empty string. ConvertBack
 * always throws NotSupportedException, so these converters suit only one-way bindings.
 */
using JalvaRel.Setup.Standard;
using System;
using System.Globalization;
using System.Windows.Data;

namespace JalvaRel.Devices.BdmMain.Views
{
    public class BaudRateConverter : IValueConverter
    {
        /// <summary>
        /// The result is the rate in digits only, without a unit. For example, Speed_9600bps
        /// returns "9600" and Speed_230400bps returns "230400".
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is UsartBaudRateBdmMainStruct)
            {
                var baudRate = (UsartBaudRateBdmMainStruct)value;
                if (baudRate == UsartBaudRateBdmMainStruct.Speed_115200bps)
                    return "115200";
                if (baudRate == UsartBaudRateBdmMainStruct.Speed_19200bps)
                    return "19200";
                if (baudRate == UsartBaudRateBdmMainStruct.Speed_230400bps)
                    return "230400";
                if (baudRate == UsartBaudRateBdmMainStruct.Speed_38400bps)
                    return "38400";
                if (baudRate == UsartBaudRateBdmMainStruct.Speed_57600bps)
                    return "57600";
                if (baudRate == UsartBaudRateBdmMainStruct.Speed_9600bps)
                    return "9600";
                // An enum value outside the six listed, such as an integer cast to the enum, shows
                // as blank instead of throwing.
                return string.Empty;
            }
            // Null or any other type also yields an empty string, so the bound text stays empty.
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A two-way binding through this converter would throw when the UI writes back.
            throw new NotSupportedException();
        }
    }

    public class ParityConverter : IValueConverter
    {
        /// <summary>
        /// Each listed parity maps to a string identical to its member name. For example, MultiDrop
        /// returns "MultiDrop".
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is UsartParityBdmMainStruct)
            {
                var parity = (UsartParityBdmMainStruct)value;
                if (parity == UsartParityBdmMainStruct.Even)
                    return "Even";
                if (parity == UsartParityBdmMainStruct.Mark)
                    return "Mark";
                if (parity == UsartParityBdmMainStruct.MultiDrop)
                    return "MultiDrop";
                if (parity == UsartParityBdmMainStruct.None)
                    return "None";
                if (parity == UsartParityBdmMainStruct.Odd)
                    return "Odd";
                if (parity == UsartParityBdmMainStruct.Space)
                    return "Space";
                return string.Empty;
            }
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
