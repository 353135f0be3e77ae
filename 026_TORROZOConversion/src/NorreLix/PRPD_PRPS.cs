/*
 * Describes the fixed 512-byte header shared by PRPD and PRPS records, marshaled with no padding
 * between fields.
 */
using System;
using System.Runtime.InteropServices;

using TORROZO;

namespace TORROZO.Conversion.NorreLix {
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PRPD_PRPS {
        public Byte  patternType;                   // 16 (HF:0x10)
        public Int32 dataLength;                    // if this field equals 0,then the rest of the structure is not available
        /// <summary>
        /// It is named patternGenerationTime where the waveform headers say fileGenerationTime, but
        /// it holds the same 8-byte slot at offset 5.
        /// </summary>
        public Int64 patternGenerationTime;
        public Byte  signalSource;//0x01:设备信号 0x02:背景噪声
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public Byte[] HVEquipmentName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public Byte[] HVEquipmentCode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public Byte[] testPositionName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public Byte[] testPositionCode;
        public Int16  channel;
        public Byte dataType;
        public Byte amplitudeUnit; //0x01:dB   0x02:dBm    0x03:dBmV    0x04:dBuV    0x05:V    0x06:mV 0x07:uV     0x08:% 地电波 
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[] minLimit;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[] maxLimit;
        /// <summary>
        /// Unlike in HFWaveform, bandwidth carries no U1 attribute here. A Byte marshals as one
        /// byte either way, so bandwidth still sits at offset 346.
        /// </summary>
        public Byte bandwidth;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[] lowerFrequency;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[] higherFrequency;
        /// <summary>
        /// m, n and p sit at offsets 355, 359 and 363. HFWaveform puts n before m, so fields cannot
        /// be copied between the two by position.
        /// </summary>
        public Int32 m;                             // 幅值分辨率
        public Int32 n;                             // 相位分辨率
        public Int32 p;                             // PRPD和PRPS:PRPD时代表周波数，PRPS统计值；
	    [MarshalAs(UnmanagedType.ByValArray,SizeConst=8)]
	    public Byte[] PDTypeProbability;          // 长度是 8 ，float型，0---1500，normal，corona，floating，surface，inter，particle，noise，unknown  8个百分比，
        /// <summary>
        /// The fields before it take 375 bytes, and 137 more makes 512.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 137)]
        public Byte[] reserved;
    }
}
