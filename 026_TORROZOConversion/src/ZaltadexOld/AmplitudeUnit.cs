using System;

using TORROZO;
using TORROZO.Conversion.NorreLix;

namespace TORROZO.Conversion.ZaltadexOld {
    // 江苏省
    //   0x01:dB   0x02:dBm    0x03:dBmV    0x04:dBuV    0x05:V    0x06:mV 0x07:uV    
    //   0x08:% 地电波 0x09:A 0x0A:mA 0x0B:uA 0x0C:Ohm 0x0D:mOhm 0x0E:uOhm 0x0F:m/s^2
    //10 mm
    //11 ℃ 
    //12 ℉ 
    //13 Pa 
    //14 C 
    //15 mC 
    //16 uC 
    //17 nC 
    //18 pC 
    [Obsolete]
    public enum AmplitudeUnit : byte {
        /// <summary>
        /// Every later member takes the value of the one before plus one, so inserting a member
        /// shifts all the codes after it.
        /// </summary>
        dB=0x01,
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
