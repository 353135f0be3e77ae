/*
 * Describes the fixed 512-byte header of an AC feature record in the ZaltadexOld layout, marshaled
 * field by field with no padding. It matches the NorreLix ACFeaturePattern up to signalF2, except
 * that its first field is a plain byte. It has no background-noise fields.
 */
using System;
using System.Runtime.InteropServices;

using TORROZO;
using TORROZO.Conversion.NorreLix;

namespace TORROZO.Conversion.ZaltadexOld {
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [Obsolete]
    public struct ACFeaturePattern {
        /// <summary>
        /// This is one byte at offset 0, so dataLength begins at offset 1.
        /// </summary>
        public Byte patternType;                  // 50 (AC:0x32) 
        public Int32 dataLength;                    // if this field equals 0,then the rest of the structure is not available
        public Int64 fileGenerationTime;
        public Byte signalSource;//0x01:设备信号 0x02:背景噪声    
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
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[] minLimit;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[] maxLimit;
        [MarshalAs(UnmanagedType.U1)]
        public Byte sensorType;     
        public Int32 n;    	                      // 统计点数
        /// <summary>
        /// frequency and the four signal fields are raw 4-byte arrays, and no conversion to a
        /// number happens in this struct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[] frequency;
        /// <summary>
        /// Eight bytes, one per category, in the order that PDType numbers them, from normal at 0
        /// to unknown at 7.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public Byte[] PDTypeProbability;          // 长度是 8 ，float型，normal，corona，floating，surface，inter，particle，noise，unknown  8个百分比
        /// <summary>
        /// signalPeak starts at offset 363, after the 8-byte PDTypeProbability at offset 355.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[] signalPeak;                       //float ，格式为0.1---45/-45.2dBm，64.0mV，15.3%
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[] signalRMS;                       //float 幅值特征，格式为-95.9---45/-45.2dBm，64.0mV，15.3%
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[] signalF1;                       //float 频率特征，格式为20---50/50Hz对应的幅值（dBm/mV%，下同）
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[] signalF2;                        //100—300 / 200Hz对应的幅值
        /// <summary>
        /// The fields before it take 379 bytes, and 133 reserved bytes bring the header to 512.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 133)]
        public Byte[] reserved;
    }
}
