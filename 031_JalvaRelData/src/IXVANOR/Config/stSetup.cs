using System.Runtime.InteropServices;

namespace JalvaRel.Data.IXVANOR.Config
{
    /// <summary>
    /// The setup of an IXVANOR-class device (GIS-DM, CDR, PDAnalyzer) as its configuration resource holds it: the
    /// general and PD parts, then a CRC-16 (Modbus polynomial) of the bytes before it, low byte first.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stSetup
    {
        public stSetupInfo SetupInfo;

        public stPDSetupInfo PDSetupInfo;

        public ushort Crc;

        public void CalculateCrc()
        {
            Crc = 0;
            var bytes = this.Serialize();
            ushort crc = 0xFFFF;
            for (int i = 0; i < bytes.Length - 2; i++)
            {
                crc ^= bytes[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            Crc = crc;
        }
    }
}
