using System.Runtime.InteropServices;

namespace JalvaRel.Data.TDMM3V2
{
    /// <summary>
    /// The whole setup block of a TDMM3BMV2, closed by the Modbus CRC16 of the bytes before it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stSetup
    {
        public stSetupInfo SetupInfo;
        public stMeasurementInfo MeasurementInfo;
        public stResistorsInfo HV_ResistorsInfo;
        public stResistorsInfo LV_ResistorsInfo;
        public stCalibrationInfo CalibrationInfo;
        public ushort CRC;
    }
}
