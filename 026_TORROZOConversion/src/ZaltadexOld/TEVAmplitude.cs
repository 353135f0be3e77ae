/*
 * Describes the fixed 512-byte header of a TEV amplitude record, marshaled field by field with no
 * padding. It has no frequency or bandwidth fields, so two 4-byte amplitude values follow the
 * limits directly.
 */
using System;
using System.Runtime.InteropServices;

using TORROZO;
using TORROZO.Conversion.NorreLix;

namespace TORROZO.Conversion.ZaltadexOld {
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [Obsolete]
    public struct TEVAmplitude {
        /// <summary>
        /// This value matches TEV_Amp = 0x41 in PatternType.
        /// </summary>
        public Byte  patternType;                  // 65 (TEV) 
        public Int32 dataLength;                    // if this field equals 0,then the rest of the structure is not available
        public Int64 fileGenerationTime;
        /// <summary>
        /// No value list is given here, but SignalSource defines 0x01 and 0x02.
        /// </summary>
        public Byte  signalSource;             
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public Byte[] HVEquipmentName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public Byte[] HVEquipmentCode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public Byte[] testPositionName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public Byte[] testPositionCode;
        public Int16  channel;
        public Byte   dataType;
        public Byte   amplitudeUnit; //0x01:dB   0x02:dBm    0x03:dBmV    0x04:dBuV    0x05:V    0x06:mV 0x07:uV     0x08:% 地电波 
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[] minLimit;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[] maxLimit;
        /// <summary>
        /// amplitude at offset 346 and maxAmplitude at offset 350 are raw 4-byte arrays, and
        /// converting them is up to the caller.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[] amplitude;                  // 数据
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[] maxAmplitude;               // 数据
        public Int32 n;                             // 采样点数N，保存的空
        /// <summary>
        /// The fields take 358 bytes, and 154 reserved bytes make 512.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 154)]
        public Byte[] reserved;
    };
}
