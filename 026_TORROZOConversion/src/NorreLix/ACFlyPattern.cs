using System;
using System.Runtime.InteropServices;

using TORROZO;

namespace TORROZO.Conversion.NorreLix {
    /// <summary>
    /// Packed header with the same field order as the older fly pattern, led by a typed spectrum
    /// code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ACFlyPattern {
        public SpectrumTypeCode SpectrumTypeCode;   // 49 (AC:0x31) 
        /// <summary>
        /// A zero value means nothing after this is valid.
        /// </summary>
        public Int32 dataLength;                    // if this field equals 0,then the rest of the structure is not available
        public Int64 fileGenerationTime;
        public Byte signalSource;//0x01:设备信号 0x02:背景噪声
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public Byte[] HVEquipmentName;            // 1：GIS 2： MouseFloating 4： MobileMeasurement
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public Byte[] HVEquipmentCode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public Byte[] testPositionName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public Byte[] testPositionCode;
        public Int16 channel;
        [MarshalAs(UnmanagedType.U1)]
        public Byte dataType;
        public Byte amplitudeUnit;      //0x01:dB   0x02:dBm    0x03:dBmV    0x04:dBuV    0x05:V    0x06:mV 0x07:uV     0x08:% 地电波 
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[] minLimit;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[] maxLimit;
        [MarshalAs(UnmanagedType.U1)]
        public Byte sensorType;
        /// <summary>
        /// One byte placed between sensorType and the Int32 that follows.
        /// </summary>
        public Byte intervalUnit;//0x01---------1m; 0x02--------10m;  0x03---------1h; 0x04---------1d;   0x05------n//
        public Int32 n;                             // 采样点数N，保存在空
	    [MarshalAs(UnmanagedType.ByValArray,SizeConst=8)]
	    public Byte[] PDTypeProbability;          // 长度是 8 ，float型，0---1500，normal，corona，floating，surface，inter，particle，noise，unknown  8个百分比，
        /// <summary>
        /// With a one-byte type code, 360 bytes of fields plus 152 bytes give 512.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 152)]
        public Byte[] reserved;
    };
}
