/*
 * These are int codes, while the structs hold signalSource as one byte.
 */
using System;

using TORROZO;
using TORROZO.Conversion.NorreLix;

namespace TORROZO.Conversion.ZaltadexOld {
    [Obsolete]
    public enum SignalSource : int {
        equipment = 0x01,
        noise = 0x02,
    }
}
