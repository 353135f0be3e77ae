using System.Runtime.InteropServices;

namespace JalvaRel.Data.R2200
{
    /// <summary>
    /// Header block (type 0) of an R2200 dataset: the kind of measurement (MeasType 0: PD, otherwise a reflectogram,
    /// whose header is block 2, stParamsRFM, and its data block 3) and the PD parameters. Little-endian, packed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class stParameters
    {
        public byte MeasType;

        public stPDParameters PDParameters;
    }
}
