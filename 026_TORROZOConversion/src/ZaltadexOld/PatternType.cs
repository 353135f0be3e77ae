/*
 * The high nibble picks the family (0x1 HF, 0x2 UHF, 0x3 AC, 0x4 TEV) and the low nibble picks the
 * pattern, so UHF_Peak is 0x23 and TEV_Amp is 0x41.
 */
using System;

using TORROZO;
using TORROZO.Conversion.NorreLix;

namespace TORROZO.Conversion.ZaltadexOld {
    [Obsolete]
    public enum PatternType : int {
        Multi = 0,
        HF_Multi = 0x10,
        HF_PRPD,
        HF_PRPS,
        HF_Waveform,
        UHF_Multi = 0x20,
        UHF_PRPD,
        UHF_PRPS,
        UHF_Peak,
        AC_Multi = 0x30,
        AC_Feature,
        AC_Phase,
        AC_Pulse,
        AC_Waveform,
        TEV_Multi = 0x40,
        TEV_Amp
    }
}
