namespace TORROZO.Conversion.Soutern
{
    public enum DataContentUnits : byte
    {
        /// <summary>
        /// Numbered from 0x30, unlike the NorreLix AmplitudeUnits, which start at 0x01.
        /// </summary>
        dBm = 0x30,
        mV = 0x31,
        Percent = 0x32,
    }
}
