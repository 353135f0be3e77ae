/*
 * Byte codes for record classes, where 1 to 9 name categories and 254 and 255 mark unloaded and
 * undefined.
 */
using TORROZO;

namespace TORROZO.Conversion.NorreLix {
    public enum DatFileClass : byte {
        Corona = 1,
        Floating = 2,
        Surface = 3,
        Internal = 4,
        Particle = 5,
        External = 6,
        Repetitive = 7,
        FloatingNarrow = 8,
        Vibration = 9,
        Unloaded = 254,
        Undefined = 255
    }
}
