/*
 * Describes the fixed 512-byte header of a UHF peak record, marshaled with no padding between
 * fields.
 */
using System;
using System.Runtime.InteropServices;

using TORROZO;
using TORROZO.Conversion.NorreLix;

namespace TORROZO.Conversion.ZaltadexOld {
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [Obsolete]
    public struct UHFPeakPattern {
        /// <summary>
        /// This value matches UHF_Peak = 0x23 in PatternType.
        /// </summary>
        public Byte  patternType;                   // 35 (UHF: 0x23) 
        public Int32 dataLength;                    // if this field equals 0,then the rest of the structure is not available
        public Int64 fileGenerationTime;
        public Byte  signalSource;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public Byte[] HVEquipmentName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public Byte[] HVEquipmentCode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public Byte[] testPositionName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public Byte[] testPositionCode;
        public Int16 channel;
        public Byte dataType;
        public Byte amplitudeUnit;  //0x01:dB   0x02:dBm    0x03:dBmV    0x04:dBuV    0x05:V    0x06:mV 0x07:uV     0x08:% 地电波 
        /// <summary>
        /// Unlike the other headers, the limits and frequency bounds are declared as float, so
        /// marshaling yields numbers directly. Each still takes 4 bytes, which keeps the offsets
        /// the same.
        /// </summary>
        public float minLimit;
        public float maxLimit;
        /// <summary>
        /// With Pack = 1, lowerFrequency sits at offset 347 even though a float would normally
        /// align to a multiple of 4.
        /// </summary>
        public Byte bandwidth;    
        public float lowerFrequency;                        
        public float higherFrequency;                        
        public Int32 m;                             // 幅值分辨率,脉冲峰 值
	    [MarshalAs(UnmanagedType.ByValArray,SizeConst=8)]
	    public Byte[] PDTypeProbability;          // 长度是 8 ，float型，0---1500，normal，corona，floating，surface，inter，particle，noise，unknown  8个百分比，
        /// <summary>
        /// The fields take 367 bytes, and 145 reserved bytes make 512.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 145)]
        public Byte[] reserved;
    }
}
