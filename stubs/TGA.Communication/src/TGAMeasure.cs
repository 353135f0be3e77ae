// Stand-in for TGA.Communication.TGAMeasure: one stored measurement of the analyser.
using System;
using System.Collections.Generic;

namespace TGA.Communication
{
    public class TGAMeasure
    {
        public DateTime Time { get; set; }

        /// <summary>The gases in OilType order, Total last.</summary>
        public List<OilData> OilData { get; } = new List<OilData>();

        /// <summary>Five temperatures, °C.</summary>
        public double[] Temperature { get; set; } = new double[5];
    }
}
