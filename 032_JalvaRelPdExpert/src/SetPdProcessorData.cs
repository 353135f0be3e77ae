using System;
using System.Collections.Generic;
using JalvaRel.Data;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// One measurement of a set to process: its PD data and time, the temperature and humidity it was taken at
    /// (NaN when unknown), each channel's PDI that the device gave, and the measurement itself (RawData).
    /// </summary>
    public class SetPdProcessorData
    {
        public IPdDevice<IComplexPulse> Device { get; set; }

        public DateTime Time { get; set; }

        public double Temperature { get; set; } = double.NaN;

        public double Humidity { get; set; } = double.NaN;

        public Dictionary<int, double> Pdi { get; } = new Dictionary<int, double>();

        public object RawData { get; set; }
    }
}
