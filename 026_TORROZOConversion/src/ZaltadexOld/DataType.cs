/*
 * Byte codes for sample element types, from int8 at 1 to double at 7, with 0 as Default.
 */
using System;

using TORROZO;
using TORROZO.Conversion.NorreLix;

namespace TORROZO.Conversion.ZaltadexOld {
    [Obsolete]
    public enum DataType : byte {
        Default = 0,
        type_int8 = 1,
        type_uint8 = 2,
        type_int16 = 3,
        type_int32 = 4,
        type_int64 = 5,
        type_float = 6,
        type_double = 7
    }
}
