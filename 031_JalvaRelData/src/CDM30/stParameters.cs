using System.Linq;
using System.Runtime.InteropServices;
using JalvaRel.Data.CDM45;

namespace JalvaRel.Data.CDM30
{
    /// <summary>
    /// Header block (type 0) of a CDM-30 (and CDM-15) dataset: the CDM-45 layout (CDM45.stParameters) with 30
    /// channels.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stParameters
    {
        public ushort AlarmEnable;

        public stPDParameters PDParameters;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = CDM45.stParameters.RfmCount)]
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
