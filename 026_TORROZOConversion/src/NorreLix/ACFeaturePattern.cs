/*
 * Describes the fixed binary header of an AC feature record, laid out field by field so it can be
 * marshaled to or from a block of bytes. Fields follow one another with no padding, and each
 * ByValArray field takes exactly its SizeConst bytes. The byte offset of any field is therefore
 * the sum of the sizes of the fields before it.
 */
using System;
using System.Runtime.InteropServices;

using TORROZO;

namespace TORROZO.Conversion.NorreLix {
    /// <summary>
    /// Pack = 1 removes alignment padding, so dataLength starts right after the type code and
    /// fileGenerationTime right after dataLength, whatever their natural alignment.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ACFeaturePattern {
        /// <summary>
        /// Its marshaled width comes from the SpectrumTypeCode type. The fields after it, through
        /// reserved, total 511 bytes, so the whole record is 511 bytes plus that width.
        /// </summary>
        public SpectrumTypeCode SpectrumTypeCode;   // 50 (AC:0x32) 
        public Int32 dataLength;                    // if this field equals 0,then the rest of the structure is not available
        public Int64 fileGenerationTime;
        public Byte signalSource;//0x01:设备信号 0x02:背景噪声    0x03:干拢
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public Byte[] HVEquipmentName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public Byte[] HVEquipmentCode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public Byte[] testPositionName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public Byte[] testPositionCode;
        public Int16 channel;
        [MarshalAs(UnmanagedType.U1)]
        public Byte dataType;                   // floating 1:int8, 2:uint8, 3:int16, 4:int32, 
        public Byte amplitudeUnit; //0x01:dB   0x02:dBm    0x03:dBmV    0x04:dBuV    0x05:V    0x06:mV 0x07:uV     0x08:% 地电波 
        /// <summary>
        /// The limits and the other 4-byte arrays hold raw bytes, and turning them into numbers is
        /// left to the code that reads the struct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[] minLimit;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[] maxLimit;
        [MarshalAs(UnmanagedType.U1)]
        public Byte sensorType;     
        public Int32 n;    	                      // 统计点数
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[] frequency;
        /// <summary>
        /// Eight bytes, one per category, in the same order that the PDType enum numbers them, from
        /// normal first to unknown last.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public Byte[] PDTypeProbability;    // 长度是 8 ，float型，0---1500，normal，corona，floating，surface，inter，particle，noise，unknown  8个百分比
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[] signalPeak;                       //float ，格式为0.1---45/-45.2dBm，64.0mV，15.3%
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[] signalRMS;                       //float 幅值特征，格式为-95.9---45/-45.2dBm，64.0mV，15.3%
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[] signalF1;                       //float 频率特征，格式为20---50/50Hz对应的幅值（dBm/mV%，下同）
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[] signalF2;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[] BackgroundSignalMaximum;      // 格式同上，背景噪声最大值；
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[] BackgroundSignalRms;         // 同上，背景噪声50Hz至400Hz的幅值；
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[] BackgroundSignalF1;            // 同上，背景噪声50Hz对应的幅值（dBm/mV%，下同）；
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[] BackgroundSignalF2;            //同上背景噪声200Hz对应的幅值；
        /// <summary>
        /// The four background fields take 16 bytes, so reserved is 117 here, where the ZaltadexOld
        /// ACFeaturePattern, which lacks those fields, has 133.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 117)]
        public Byte[] reserved;
    }
}
