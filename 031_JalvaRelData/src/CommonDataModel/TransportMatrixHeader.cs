using System.Runtime.InteropServices;

namespace JalvaRel.Data.CommonDataModel
{
    /// <summary>
    /// Header of one channel's matrix in a DALNORIO dataset: what it measures (DataType, see DALNORIOMeasurementType),
    /// the channel, its PD parameters over the PRPS and the PRPD, their trends and jumps, the mains frequency, the
    /// external sensors (NaN when absent), the dataset counter and the matrix size (M phase bins × P periods).
    /// Little-endian, packed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TransportMatrixHeader
    {
        public int DataType;
        public int Channel;
        public float Q02;
        public float PDI;
        public float Count;
        public float Q02Trend;
        public float PdiTrend;
        public float Q02Jump;
        public float PdiJump;
        public float Peak;
        public float Rms;
        public float F1;
        public float F2;
        public float Q02Prpd;
        public float PeakPrpd;
        public float RmsPrpd;
        public float F1Prpd;
        public float F2Prpd;
        public float Freq;
        public float ExternalTemperature;
        public float ExternalHumidity;
        public int CurrentDatasetCount;
        public int M;
        public int P;
    }
}
