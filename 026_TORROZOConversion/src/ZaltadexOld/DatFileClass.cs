/*
 * Byte codes for record classes. There is no 9 here, so a Vibration byte from the NorreLix set
 * casts to an unnamed value.
 */
using System;

using TORROZO;
using TORROZO.Conversion.NorreLix;

namespace TORROZO.Conversion.ZaltadexOld {
    [Obsolete]
    public enum DatFileClass : byte {
        Corona = 1,
        Floating = 2,
        Surface = 3,
        Internal = 4,
        Particle = 5,
        External = 6,
        Repetitive = 7,
        FloatingNarrow = 8,
        Unloaded = 254,
        Undefined = 255
    }
}
