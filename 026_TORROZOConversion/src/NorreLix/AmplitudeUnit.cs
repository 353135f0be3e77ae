/*
 * Byte codes for amplitude units, numbered on from dB = 0x01, so mPerSqrSecond is 0x0F and pC is
 * 0x18.
 */
using TORROZO;

namespace TORROZO.Conversion.NorreLix {
    public enum AmplitudeUnit : byte {
        dB = 0x01,
        dBm,
        dBmV,
        dBuV,
        V,
        mV,
        uV,
        percent, //地电波
        A,
        mA,
        uA,
        Ohm,
        mOhm,
        uOhm,
        mPerSqrSecond,
        mm,
        degreeC, // 摄氏度
        degreeF, //华氏度
        Pa,
        C,
        mC,
        uC,
        nC,
        pC
    }
}
