/*
 * Two one-way converters turn an OnlineTestThresholdStatus into display values: one into localized
 * status text, the other into a brush. The brush converter gives a background colour by default,
 * or, with any parameter, a text colour chosen to contrast with that background.
 */
using JalvaRel.IO.OnlineTest;
using Privilix.Portable.DataModel;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

namespace Privilix.Portable
{
    /// <summary>
    /// Values that are not a status, and status values outside the four listed cases, are returned
    /// unchanged.
    /// </summary>
    internal class TestStatusConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is OnlineTestThresholdStatus status)
            {
                switch (status)
                {
                    case OnlineTestThresholdStatus.Waiting:
                        return Properties.Resources.OnlineTestStatusWaiting;
                    case OnlineTestThresholdStatus.InProgress:
                        return Properties.Resources.OnlineTestStatusMeasure;
                    case OnlineTestThresholdStatus.Ok:
                        return Properties.Resources.OnlineTestStatusOk;
                    case OnlineTestThresholdStatus.Error:
                        return Properties.Resources.OnlineTestStatusFaulted;
                }
            }

            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }
    }

    /// <summary>
    /// Anything that is not a status, or a status outside the listed cases, gives Transparent.
    /// </summary>
    internal class TestStatusColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if(value is OnlineTestThresholdStatus status)
            {
                // Example: InProgress with a parameter gives White, to read on its DodgerBlue
                // background; Ok with a parameter gives Black over LightGreen.
                if (parameter != null)
                {
                    if(status == OnlineTestThresholdStatus.InProgress)
                    {
                        return Brushes.White;
                    }

                    return Brushes.Black;
                }

                switch(status)
                {
                    case OnlineTestThresholdStatus.Waiting:
                        return Brushes.LightGray;
                    case OnlineTestThresholdStatus.InProgress:
                        return Brushes.DodgerBlue;
                    case OnlineTestThresholdStatus.Ok:
                        return Brushes.LightGreen;
                    case OnlineTestThresholdStatus.Error:
                        return Brushes.Pink;
                }
            }

            return Brushes.Transparent;
        }

        /// <summary>
        /// Like the text converter, this one supports one-way bindings only.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
