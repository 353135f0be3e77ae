/*
 * Byte codes 1 to 7, plus 255 for Default. default(Weather) is 0, which has no name.
 */
using System;

using TORROZO;
using TORROZO.Conversion.NorreLix;

namespace TORROZO.Conversion.ZaltadexOld {
    [Obsolete]
    public enum Weather : byte {
        Default = 255,
        Sunny = 1,
        Overcast = 2,
        Rainy = 3,
        Snowy = 4,
        Fogy = 5,
        Thunder = 6,
        Cloudy = 7,
    }
}
