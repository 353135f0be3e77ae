/*
 * Describes the fixed 512-byte header of an HF waveform record in the ZaltadexOld layout. Its
 * field order and sizes match the NorreLix HFWaveform, so the same bytes marshal into either
 * struct.
 */
using System;
using System.Runtime.InteropServices;

using TORROZO;
using TORROZO.Conversion.NorreLix;

namespace TORROZO.Conversion.ZaltadexOld {
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [Obsolete]
    public struct HFWaveform {
        /// <summary>
        /// PatternType numbers the HF codes from HF_Multi at 0x10 up to HF_Waveform at 0x13, and
        /// this struct stores the code as a single byte.
        /// </summary>
        public Byte  patternType;                   // 18 (HF:0x10)
        public Int32 dataLength;                    // if this field equals 0,then the rest of the structure is not available
        public Int64 fileGenerationTime;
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
        [MarshalAs(UnmanagedType.U1)]
        public Byte bandwidth;
        /// <summary>
        /// The frequency bounds stay raw 4-byte arrays, and no conversion happens here.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[] lowerFrequency;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[] higherFrequency;
        /// <summary>
        /// n starts at offset 355 and m at offset 359, after bandwidth at 346 and the two frequency
        /// arrays.
        /// </summary>
        public Int32 n;                             // 采样点数
        public Int32 m;                             // 幅值分辨率
        /// <summary>
        /// This is an eight-byte integer at offset 363, and PDTypeProbability follows it at offset
        /// 371.
        /// </summary>
        public Int64 sampleRate;                    // 采样率,两个byte(如：2500000/10000=250Hz)
	    [MarshalAs(UnmanagedType.ByValArray,SizeConst=8)]
	    public Byte[] PDTypeProbability;  
        /// <summary>
        /// The fields take 379 bytes, and 133 reserved bytes make 512.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 133)]
        public Byte[] reserved;
    }
}
