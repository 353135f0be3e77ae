using System;

namespace JalvaRel.Server.Diagnostic.Tools.C3D
{
    /// <summary>
    /// Width and Type are fixed when constructed, while handlers may change Value and Time. Value
    /// is the plane's Z and Time the marker's X, both in 0..1 plot units.
    /// </summary>
    public class FilterChangedEventArgs : EventArgs
    {
        public FilterChangedEventArgs(double w, double value, double time, FilterType type)
        {
            Width = w;
            Type = type;

            Value = value;
            Time = time;
        }

        public double Width { get; private set; }
        public FilterType Type { get; private set; }

        public double Value { get; set; }

        public double Time { get; set; }

        public enum FilterType
        {
            Area,
            Time,
            // A band on the Y (frequency) axis, Value its centre from the top and Width its share of the axis: the
            // frequency window then plots the band's power over the selected time. Plot3DControl raises only Area
            // and Time.
            YFilter
        }
    }
}
