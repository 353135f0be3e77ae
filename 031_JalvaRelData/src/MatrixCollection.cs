using System.Collections.Generic;

namespace JalvaRel.Data
{
    /// <summary>
    /// The PRPD matrices of a device.
    /// </summary>
    public class MatrixCollection : List<IPdMatrix>
    {
        public MatrixCollection(object owner)
        {
            Owner = owner;
        }

        public object Owner { get; }

        /// <summary>
        /// Mains frequency of the patterns, Hz.
        /// </summary>
        public double Frequency { get; set; } = 50;

        /// <summary>
        /// Seconds the matrices were accumulated over in all (NaN when the device does not say).
        /// </summary>
        public double TotalMeasurementLength { get; set; } = double.NaN;

        /// <summary>
        /// The phase shift (degrees) a recording keeps its matrices with; a device made from the recording takes it as
        /// its own.
        /// </summary>
        public double ShiftAdditional { get; set; }
    }
}
