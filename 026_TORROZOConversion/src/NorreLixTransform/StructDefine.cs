/*
 * Declares a second set of 512-byte binary block layouts, plus Weather and a user data type code,
 * for a data file reader or writer. Every struct is sequential with Pack = 1 and ends in a
 * reserved array sized to bring it to 512 bytes, so Marshal maps it byte for byte. USER_DATA,
 * UHFPeakPattern and TEVAmplitude keep the same 338-byte prefix as the pattern blocks in the
 * Caldario file and add a 54-byte linkedNoiseData slot, taking the bytes from reserved.
 * TimeDomainWaveform has a shorter prefix with a trigger time and no names.
 */
using System.Runtime.InteropServices;
using JalvaRel.Data;

namespace TORROZO.Conversion.NorreLixTransform
{
    /// <summary>
    /// 气象信息
    /// </summary>
    public enum Weather : byte
    {
        /// <summary>
        /// Same byte codes as the Caldario Weather enum, declared again so this namespace can use
        /// it on its own.
        /// </summary>
        Default = 255,  //默认气象
        Sunny = 0x01,  //晴
        Overcast = 0x02,  //阴
        Rainy = 0x03,  //雨
        Snowy = 0x04,  //雪
        Fogy = 0x05,  //雾
        Thunder = 0x06,  //雷
        Cloudy = 0x07,  //多云
    }

    /// <summary>
    /// 用户自定义数据类型
    /// </summary>
    public enum USER_DATA_Type
    {
        /// <summary>
        /// 无符号整型的 压缩数据格式 的阴暗和云 非标数据类型，其定义符合default类型的定义格式
        /// </summary>
        CompressedSuncWaveform = 0x100
    }

    #region real file struct

    //自定义格式图谱结构体
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct USER_DATA
    {
        /// <summary>
        /// Bytes add up to 355 through higherFrequency, then 4 PayloadSize + 4 UserDataType + 8 +
        /// 54 + 87 = 512.
        /// </summary>
        public byte patternType;  //图谱类型
        public int dataLength;  //图谱内容长度
        public long patternGenerationTime;  //图谱生成时间
        public byte signalSource;  //信号来源
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] HVEquipmentName;  //高压设备名称
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] HVEquipmentCode;  //高压设备ID编码
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] testPositionName;  //测试位置名称
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] testPositionCode;  //测试位置ID编码
        public short channel;  //局放量图谱当前采集通道
        public byte dataType;  //幅值数据类型
        public byte amplitudeUnit;  //幅值单位
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] minLimit;  //幅值最小限值
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] maxLimit;  //幅值最大限值
        public byte bandwidth;  //信号带宽标记
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] lowerFrequency;  //信号带宽的下限频率
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] higherFrequency;  //信号带宽的上限频率
        /// <summary>
        /// Counts the bytes of the custom payload that follows this block.
        /// </summary>
        public int PayloadSize;  //自定义负载数据大小(字节数)
        /// <summary>
        /// USER_DATA_Type is int-backed, so this field takes four bytes; its value 0x100 would not
        /// fit in a byte.
        /// </summary>
        public USER_DATA_Type UserDataType; //USER_DATA_Type
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] PDTypeProbability;  //局放缺陷类型识别概率
        /// <summary>
        /// Fills offsets 371 to 424.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 54)]
        public byte[] linkedNoiseData;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 87)]
        public byte[] reserved;  //备用
    }

    /// <summary>
    /// The 32-byte prefix of type, length, trigger time, data type, unit, float limits, bandwidth
    /// and float band frequencies, followed by pointCount and sampleRate, comes to 44 bytes; 468
    /// reserved bytes bring it to 512.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TimeDomainWaveform
    {
        public byte patternType;  //图谱类型
        public int dataLength;  //图谱内容长度
        public long triggerTime;  //触发时间
        public byte dataType;  //幅值数据类型
        public byte amplitudeUnit;  //幅值单位
        public float minLimit;  //幅值最小限值
        public float maxLimit;  //幅值最大限值
        public byte bandwidth;  //信号带宽标记
        public float lowerFrequency;  //信号带宽的下限频率
        public float higherFrequency;  //信号带宽的上限频率
        /// <summary>
        /// Four-byte int at offset 32, right before the eight-byte sampleRate at offset 36.
        /// </summary>
        public int pointCount;
        public long sampleRate;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 468)]
        public byte[] reserved;  //备用
    }

    //UHF峰值图谱
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct UHFPeakPattern
    {
        /// <summary>
        /// Matches the Caldario UHFPeakPattern layout through the probabilities, ending at offset
        /// 367.
        /// </summary>
        public byte patternType;  //图谱类型
        public int dataLength;  //图谱内容长度
        public long fileGenerationTime;  //图谱生成时间
        public byte signalSource;  //信号来源
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] HVEquipmentName;  //高压设备名称
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] HVEquipmentCode;  //高压设备ID编码
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] testPositionName;  //测试位置名称
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] testPositionCode;  //测试位置ID编码
        public short channel;  //局放量图谱当前采集通道
        public byte dataType;  //幅值数据类型
        public byte amplitudeUnit;  //幅值单位
        public float minLimit;  //幅值最小限值
        public float maxLimit;  //幅值最大限值
        public byte bandwidth;  //信号带宽标记
        public float lowerFrequency;  //信号带宽的下限频率
        public float higherFrequency;  //信号带宽的上限频率
        public int m;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] PDTypeProbability;  //局放缺陷类型识别概率
        /// <summary>
        /// Takes 54 of what was 145 reserved bytes in the Caldario layout, leaving 91.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 54)]
        public byte[] linkedNoiseData;
        /// <summary>
        /// 367+54+91 = 512.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 91)]
        public byte[] reserved;  //备用
    }

    //TEV幅值图谱
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TEVAmplitude
    {
        /// <summary>
        /// Drops severity from the Caldario layout and puts linkedNoiseData directly after n, at
        /// offset 358.
        /// </summary>
        public byte patternType;  //图谱类型
        public int dataLength;  //图谱内容长度
        public long fileGenerationTime;  //图谱生成时间
        public byte signalSource;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] HVEquipmentName;  //高压设备名称
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] HVEquipmentCode;  //高压设备ID编码
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] testPositionName;  //测试位置名称
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] testPositionCode;  //测试位置ID编码
        public short channel;  //局放量图谱当前采集通道
        public byte dataType;  //幅值数据类型
        public byte amplitudeUnit;  //幅值单位
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] minLimit;  //幅值最小限值
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] maxLimit;  //幅值最大限值
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] amplitude;  //感应电压
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] maxAmplitude;  //最大感应电压
        public int n;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 54)]
        public byte[] linkedNoiseData;//关联的噪声数据
        /// <summary>
        /// 358+54+100 = 512.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100)]
        public byte[] reserved;  //备用
    }
    #endregion
}
