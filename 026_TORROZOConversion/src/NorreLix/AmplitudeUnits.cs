/*
 * Three byte codes, where 0x02 means mV here but dBm in AmplitudeUnit.
 */
using TORROZO;

namespace TORROZO.Conversion.NorreLix {
    //3.3.2. 幅值单位
    //1 dBm
    //2 mV
    //3 %
    public enum AmplitudeUnits : byte {
        dBm = 0x01,
        mV,
        Percent
    }

}
