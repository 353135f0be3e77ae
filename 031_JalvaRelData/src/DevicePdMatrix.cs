using System.Collections.Generic;

namespace JalvaRel.Data
{
    public class DevicePdMatrix : IPdMatrix
    {
        public DevicePdMatrix()
        {
        }

        public DevicePdMatrix(MatrixCollection owner)
        {
            Owner = owner;
        }

        public MatrixCollection Owner { get; }
        public int Channel { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsHf { get; set; }
        public MeasurementType MeasurementType { get; set; }
        public ExpertUsage Usage { get; set; }
        public string Class { get; set; }
        public double Energy { get; set; }
        public ExpertThreshold Threshold { get; set; }
        public double Amplitude { get; set; }
        public int Mx { get; set; }
        public int My { get; set; }
        public double MinAmp { get; set; }
        public double MaxAmp { get; set; }
        public double MeasurementLenght { get; set; }
        public List<DevicePdMatrixItem> Items { get; } = new List<DevicePdMatrixItem>();
    }
}
