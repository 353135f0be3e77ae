/*
 * Category codes 0 to 7, in the same order in which the eight PDTypeProbability bytes are listed.
 */
using System;

using TORROZO;
using TORROZO.Conversion.NorreLix;

namespace TORROZO.Conversion.ZaltadexOld {
    [Obsolete]
    public enum PDType : byte {
        normal = 0,
        corona = 1,
        floating = 2,
        surface = 3,
        inter = 4,
        particle = 5,
        noise = 6,
        unknown = 7,
    }
}
