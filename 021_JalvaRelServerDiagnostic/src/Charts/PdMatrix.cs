/*
 * Input for ColorCodedPRPD: nonzero Matrix values select a series, and Colors gives the colour for
 * each value.
 */
namespace JalvaRel.Server.Diagnostic.Charts
{
    using System.Collections.Generic;
    using OxyPlot;

    public class PdMatrix
    {
        private readonly Dictionary<int, OxyColor> _colors = new Dictionary<int, OxyColor>();

        public Dictionary<int, OxyColor> Colors
        {
            get { return _colors; }
        }

        public bool IsUhf { get; set; }

        /// <summary>
        /// Min/Max set the amplitude range for matrix rows 0..255. ActualMin/ActualMax size the
        /// sine line when CommonScale is set.
        /// </summary>
        public double Min { get; set; }

        public double Max { get; set; }

        public double ActualMin { get; set; }

        public double ActualMax { get; set; }

        public int[,] Matrix { get; set; }
    }
}
