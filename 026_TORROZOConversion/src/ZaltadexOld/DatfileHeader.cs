/*
 * Maps the 512-byte ZaltadexOld data-file header onto a packed struct for Marshal, and exposes a
 * file class kept in its last reserved byte. The named fields total 292 bytes before the 220-byte
 * reserved array. Properties are not marshalled, so Class adds no bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace TORROZO.Conversion.ZaltadexOld
{
    [StructLayout(LayoutKind.Sequential, Pack = 1), Obsolete]
    public struct DatfileHeader
    {
        /// <summary>
        /// An int at offset 0, followed by standardVersion as 4 raw bytes at offset 4.
        /// </summary>
        public int fileLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] standardVersion;

        /// <summary>
        /// DateTime.Ticks时间值
        /// </summary>
        public long fileGenerationTime;

        /// <summary>
        /// 变电站或设备投运地点名称
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] substationName;

        /// <summary>
        /// 变电站或设备投运地点代码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] substationCode;

        /// <summary>
        /// 天气
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public byte weather;

        /// <summary>
        /// 设备温度，摄氏度
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] temperature;

        /// <summary>
        /// 设备湿度,0-100%
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public byte humidity;

        /// <summary>
        /// 设备生产厂家
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] deviceManufacturer;

        /// <summary>
        /// 设备型号
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] deviceModel;

        /// <summary>
        /// 设备软件版本
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] deviceFirmwareVersion;

        /// <summary>
        /// 设备序列号
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] deviceSerialNo;


        /// <summary>
        /// 频率，单位Hz
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] frequency;

        /// <summary>
        /// 图谱个数
        /// </summary>
        public short patternCount;

        /// <summary>
        /// 同步工频单位Hz
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] syncedFrequency;

        /// <summary>
        /// 预留
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 220)]
        public byte[] reserved;

        public DatFileClass Class
        {
            get
            {
                // After marshalling, the array holds 220 bytes, so this reads header offset 511. A
                // null array, as in a default struct, yields 255 (Undefined), and the cast does
                // not check the value.
                var r = reserved is null ? byte.MaxValue : reserved[reserved.Length - 1]; 
                return (DatFileClass)r;
            }
            set
            {
                // With no array there is nowhere to keep the class, so the assignment is silently
                // dropped.
                if (reserved is null) return;
                reserved[reserved.Length - 1] = (byte)value;
            }
        }
    }
}
