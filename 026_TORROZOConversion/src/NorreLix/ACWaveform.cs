/*
 * Describes the fixed 512-byte header of an AC waveform record, marshaled field by field with no
 * padding between fields.
 */
using System;
using System.Runtime.InteropServices;

using TORROZO;

namespace TORROZO.Conversion.NorreLix {
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ACWaveform {
        /// <summary>
        /// This is a single byte, unlike the SpectrumTypeCode-typed field that opens the NorreLix
        /// AC feature header.
        /// </summary>
        public Byte  patternType;                  // 50  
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
        public Byte   dataType;
        public Byte   amplitudeUnit; //0x01:dB   0x02:dBm    0x03:dBmV    0x04:dBuV    0x05:V    0x06:mV 0x07:uV     0x08:% 地电波 
        /// <summary>
        /// minLimit and maxLimit are raw 4-byte arrays, and reading them as numbers is up to the
        /// caller.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[] minLimit;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[] maxLimit;
        [MarshalAs(UnmanagedType.U1)]
        public Byte sensorType;     
        public Int32 n;    	                      // 采样点数，保存的空
        /// <summary>
        /// It is eight bytes wide, and with Pack = 1 it sits at offset 351, directly after n at
        /// offset 347.
        /// </summary>
        public Int64 sampleRate;                    // 采样率，float型,2500000小
	    [MarshalAs(UnmanagedType.ByValArray,SizeConst=8)]
	    public Byte[] PDTypeProbability;          // 长度是 8 ，float型，0---1500，normal，corona，floating，surface，inter，particle，noise，unknown  8个百分比，
        /// <summary>
        /// Reserved pads the header to 512 bytes: the fields before it take 367 bytes, and 145 more
        /// makes 512.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 145)]
        public Byte[] reserved;
    }
}
