using System.Linq;
using System.Runtime.InteropServices;

namespace JalvaRel.Data.CDM45
{
    /// <summary>
    /// Header block (type 0) of a CDM-15/30/45 dataset (the older CDM family; CDM30 and CDM15 take the same layout
    /// with 30 channels). Little-endian, packed: AlarmEnable (ushort bit mask: bit 10 Q02 level, 11 PDI level,
    /// 14 Q02 jump, 15 PDI jump alarms on), the PD parameters of the channels (stPDParameters), then the reflectogram
    /// (TDR) records (stRFMParameters, RfmCount of them; a record with SizeRFM 0 is empty).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stParameters
    {
        public const int RfmCount = 8;

        public ushort AlarmEnable;

        public stPDParameters PDParameters;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = RfmCount)]
        public stRFMParameters[] RFM;

        /// <summary>
        /// Whether the dataset holds a reflectogram.
        /// </summary>
        public bool HasRfm()
        {
            return RFM != null && RFM.Any(r => r.SizeRFM > 0);
        }
    }
}
