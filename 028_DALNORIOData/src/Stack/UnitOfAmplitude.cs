/*
 * Byte-sized codes for the unit an amplitude value is given in.
 */
namespace DALNORIO.Data.Stack
{
    public enum UnitOfAmplitude : byte
    {
        /// <summary>
        /// Codes run from 0 to 13 with no gaps, so byte values above 13 match no member.
        /// </summary>
        dB = 0,
        dBm = 1,
        dBmV =2,
        dBuV=3,
        V=4,
        mV = 5, 
        uV = 6,
        Percent=7,
        A = 8,
        mA = 9,
        uA = 10,
        Ohm=11,
        mOhm = 12,
        uOhm = 13
    }
}
