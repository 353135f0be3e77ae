using System;
using System.Collections.Generic;

namespace JalvaRel.Data.IXVANOR
{
    /// <summary>
    /// A live frame of a monitoring device: its channels (Data), the mains values it measured, and the TDR pulses
    /// read with it (Tdr, null when none). A device may split one measurement into Divider frames; NumOfPart tells
    /// which part this frame is (from 0).
    /// </summary>
    public class MonitorDataDescriptor
    {
        public DateTime Time { get; set; }

        public List<MonitorData> Data { get; } = new List<MonitorData>();

        /// <summary>
        /// Mains frequency, Hz.
        /// </summary>
        public double Freq { get; set; }

        /// <summary>
        /// Phase shift of the device's sync against the mains, degrees.
        /// </summary>
        public double PhShift { get; set; }

        /// <summary>
        /// The shift set by hand; NaN uses PhShift.
        /// </summary>
        public double PhShiftManual { get; set; } = double.NaN;

        /// <summary>
        /// °C; NaN when the device has no sensor.
        /// </summary>
        public double Temperature { get; set; } = double.NaN;

        /// <summary>
        /// %; NaN when the device has no sensor.
        /// </summary>
        public double Humidity { get; set; } = double.NaN;

        public int Divider { get; set; } = 1;

        public int NumOfPart { get; set; }

        public OnlineTDRCollection Tdr { get; set; }

        /// <summary>
        /// A pulse phase against the mains: the device phase plus the shift (the manual one when set), in 0..360. The
        /// shift is the frame's, the same for every channel.
        /// </summary>
        public double GetPhase(double phase, MonitorData channel)
        {
            var shift = double.IsNaN(PhShiftManual) ? PhShift : PhShiftManual;
            return phase.ShiftPhase(shift);
        }
    }
}
