using System;
using System.Runtime.InteropServices;

using TORROZO;
using TORROZO.Conversion.NorreLix;

namespace TORROZO.Conversion.ZaltadexOld {
    /// <summary>
    /// Packed 512-byte header. It has no frequency or feature values, which leaves 153 reserved
    /// bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [Obsolete]
    public struct ACPhasePattern {
        public Byte  patternType;                  // 50 
        /// <summary>
        /// If this is zero, the rest of the structure holds no valid data.
        /// </summary>
        public Int32 dataLength;                    // if this field equals 0,then the rest of the structure is not available
        public Int64 fileGenerationTime;
        [MarshalAs(UnmanagedType.U1)]
        public Byte  signalSource;     //0x01:设备信号 0x02:背景噪声
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public Byte[] HVEquipmentName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public Byte[] HVEquipmentCode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public Byte[] testPositionName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public Byte[] testPositionCode;
        public Int16  channel;
        [MarshalAs(UnmanagedType.U1)]
        public Byte  dataType;
        [MarshalAs(UnmanagedType.U1)]
        public Byte  amplitudeUnit; //0x01:dB   0x02:dBm    0x03:dBmV    0x04:dBuV    0x05:V    0x06:mV 0x07:uV     0x08:% 地电波 
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[] minLimit;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public Byte[] maxLimit;
        [MarshalAs(UnmanagedType.U1)]
        public Byte sensorType; 
        public Int32 n;                    
        /// <summary>
        /// Eight bytes in PDType order.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray,SizeConst=8)]
        public Byte[] PDTypeProbability;    //长度是 float normal， corona， floating， surface， inter， particle， noise， unknown  8个百分比，
        /// <summary>
        /// 359 bytes of fields plus 153 bytes reach the fixed 512.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 153)]
        public Byte[] reserved;
    }
}
