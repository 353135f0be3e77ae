/*
 * Declares the fixed binary layout of a data file as a 512-byte file header, a series of 512-byte
 * pattern blocks and a 36-byte trailer, plus the byte codes that fill their enum-like fields.
 * Every struct is sequential with Pack = 1, so no padding is inserted and a Marshal call such as
 * PtrToStructure or SizeOf maps each field straight onto a byte offset. Each ByValArray field is a
 * fixed-width slot, and each trailing reserved array is sized so the whole block comes out at
 * exactly 512 bytes. The header's patternCount says how many pattern blocks follow, and the first
 * byte of each block, patternType, holds a PatternType code.
 */
using System;
using System.Runtime.InteropServices;
using JalvaRel.Data;

namespace TORROZO.Conversion.Caldario
{
    #region enum

    #region big
    //数据类型
    public enum DataType : byte
    {
        /// <summary>
        /// Each member fits in a single byte, so a struct's byte dataType field can be cast
        /// straight to this enum; an undefined byte still casts, just to an unnamed value.
        /// </summary>
        Default = 0x00,  //Default 表示短整型数组，其数据格式为S16*1,每个采样点值为原始AD码
        type_int8 = 0x01,  //表达一个有符号的8位二进制数值与实数的对应关系
        type_uint8 = 0x02,  //表达一个无符号的8位二进制数值与非负实数的对应关系
        type_int16 = 0x03,  //表达一个有符号的16位二进制数值与实数的对应关系
        type_int32 = 0x04,  //表达一个有符号的32位二进制数值与实数的对应关系
        type_int64 = 0x05,  //表达一个有符号的64位二进制数值与实数的对应关系
        type_float = 0x06,  //表达一个float数值作为数据点的数值
        type_double = 0x07  //表达一个double数值作为数据点的数值
    }
    #endregion

    //谱图类型
    public enum PatternType
    {
        Multi = 0,
        /// <summary>
        /// The high nibble groups the codes by sensor family (0x1_ HF, 0x2_ UHF, 0x3_ AC, 0x4_ TEV)
        /// and a low nibble of 0 marks that family's combined pattern. Every value is at most 0x43,
        /// so it fits the one-byte patternType field at offset 0 of each block, though the enum
        /// itself is int-backed.
        /// </summary>
        HF_Multi = 0x10,  //HF组合图谱
        HF_PRPD = 0x11,  //HF相位图（时间窗图谱）
        HF_PRPS = 0x12,  //HF相位谱（频率窗图谱）
        HF_Waveform = 0x13,  //HF单频带最大脉冲波形
        UHF_Multi = 0x20,  //UHF组合图谱
        UHF_PRPD = 0x21,  //UHF的PRPD
        UHF_PRPS = 0x22,  //UHF的PRPS
        UHF_Peak = 0x23,  //UHF局放量图谱
        AC_Multi = 0x30,  //AC组合图谱
        AC_Feature = 0x31,  //AC局放量图谱
        AC_Phase = 0x32,  //AC相位分布图谱
        AC_Pulse = 0x33,  //AC连续脉冲波形
        AC_Waveform = 0x34,  //AC脉冲波形
        TEV_Multi = 0x40,  //TEV组合图谱
        TEV_Amp = 0x41,  //TEV幅值图谱
        TEV_PRPD = 0x42,  //TEV的PRPD
        TEV_PRPS = 0x43  //TEV的PRPS
    }

    //信号来源类型
    public enum SignalSource
    {
        /// <summary>
        /// There is no member for 0, so a zero-filled signalSource byte names no defined source.
        /// </summary>
        equipment = 1,  // 信号来源为电气设备
        noise = 2  // 信号来源为背景干扰噪声
    }

    //局放类型（Partial Discharge Type）
    public enum PDType : byte
    {
        /// <summary>
        /// These eight codes, 0 to 7, match the eight bytes of PDTypeProbability in every pattern
        /// block.
        /// </summary>
        normal = 0, //正常
        corona = 1,  //电晕
        floating = 2,  //悬浮放电
        surface = 3,  //沿面放电
        inter = 4,  //尖端放电
        particle = 5,  //颗粒
        noise = 6,  //噪声
        unknown = 7,  //未知
    }
    #endregion

    #region struct
    //文件头结构体
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DatfileHeader
    {
        /// <summary>
        /// Sizes add up to 4+4+8+128+32+1+4+1+32+32+4+32+4+2+4+220 = 512 bytes; the header is read
        /// or written as one 512-byte unit.
        /// </summary>
        public int fileLength;  //文件总长度
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] standardVersion;  //标准版本号:"1.0"
        public long fileGenerationTime;  //文件生成时间
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] substationName;  //变电站名称
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] substationCode;  //变电站ID
        /// <summary>
        /// One byte that holds a Weather code such as 0x01, or 255 for the default.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public byte weather;  //气象信息
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] temperature;  //温度
        /// <summary>
        /// Marshalled as a one-byte signed value, so the slot stays one byte wide like weather.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public byte humidity;  //湿度
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] deviceManufacturer;  //设备生产厂家
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] deviceModel;  //测量装置型号
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] deviceFirmwareVersion;  //设备固件版本
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] deviceSerialNo;  //测量装置序列号
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] frequency;  //电压波形频率
        /// <summary>
        /// Two-byte count at offset 286 of the header.
        /// </summary>
        public short patternCount;  //当前文件中包含的图谱数量
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] acquiredFrequency;  //监测时的系统测得的运行频率
        /// <summary>
        /// Padding that brings the header to 512 bytes; adding or widening a field above needs the
        /// same number of bytes taken off here.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 220)]
        public byte[] reserved;  //备用
    }

    //UHF阵列图谱和局放量图谱结构体
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PRPD_PRPS
    {
        /// <summary>
        /// The first 338 bytes of this block (type, length, time, source, names, codes, channel,
        /// data type, unit) use the same layout in every pattern struct in this file, so
        /// patternType can be read at offset 0 before picking a struct.
        /// </summary>
        public byte patternType;  //图谱类型
        /// <summary>
        /// Four bytes at offset 1, in the host's native byte order as marshalled.
        /// </summary>
        public int dataLength;  //图谱内容长度
        public long patternGenerationTime;  //图谱生成时间
        public byte signalSource;  //信号来源
        /// <summary>
        /// Starts at offset 14, after the 1+4+8+1 bytes of type, length, time and source.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] HVEquipmentName;  //高压设备名称
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] HVEquipmentCode;  //高压设备ID编码
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] testPositionName;  //测试位置名称
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] testPositionCode;  //测试位置ID编码
        /// <summary>
        /// Sits at offset 334 in every pattern block in this file.
        /// </summary>
        public short channel;  //局放量图谱当前采集通道
        public byte dataType;  //幅值数据类型
        public byte amplitudeUnit;  //幅值单位
        /// <summary>
        /// Kept as four raw bytes; UHFPeakPattern puts float fields in the same slots, so the bytes
        /// line up, but no conversion takes place here.
        /// </summary>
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
        /// Three four-byte ints occupying offsets 355 to 366.
        /// </summary>
        public int m;
        public int n;
        public int p;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] PDTypeProbability;  //局放缺陷类型识别概率
        /// <summary>
        /// 355 bytes of fields, plus 12 for m, n and p and 8 for the probabilities, leave 137 here
        /// to reach 512.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 137)]
        public byte[] reserved;  //备用
    }

    //HF图谱结构体
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HFWaveform
    {
        /// <summary>
        /// Same 355-byte prefix as PRPD_PRPS, followed by two ints and an eight-byte sampleRate in
        /// place of m, n and p.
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
        public short channel;  //当前通道
        public byte dataType;  //幅值数据类型
        public byte amplitudeUnit;  //幅值单位
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] minLimit;  //幅值最小限值
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] maxLimit;  //幅值最大限值
        [MarshalAs(UnmanagedType.U1)]
        public byte bandwidth;  //信号带宽标记
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] lowerFrequency;  //信号带宽的下限频率
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] higherFrequency;  //信号带宽的上限频率
        public int n;
        public int m;
        /// <summary>
        /// Eight bytes, making this block's numeric tail 8+8 = 16 bytes against 12 in PRPD_PRPS,
        /// which is why reserved here is four bytes shorter.
        /// </summary>
        public long sampleRate;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] PDTypeProbability;  //局放缺陷类型识别概率
        /// <summary>
        /// 355+8+8+8 = 379, and 379+133 = 512.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 133)]
        public byte[] reserved;  //备用
    }

    //UHF峰值图谱
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct UHFPeakPattern
    {
        /// <summary>
        /// Same offsets as PRPD_PRPS, but the limits and band frequencies are typed as float, so
        /// marshalling yields numbers directly.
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
        /// <summary>
        /// Four bytes each, identical in width to the byte[4] slots of the other structs, so
        /// offsets are unchanged.
        /// </summary>
        public float minLimit;  //幅值最小限值
        public float maxLimit;  //幅值最大限值
        public byte bandwidth;  //信号带宽标记
        public float lowerFrequency;  //信号带宽的下限频率
        public float higherFrequency;  //信号带宽的上限频率
        public int m;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] PDTypeProbability;  //局放缺陷类型识别概率
        /// <summary>
        /// 355 bytes up to higherFrequency, plus 4 for m and 8 for the probabilities, gives 367;
        /// 145 here reaches 512.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 145)]
        public byte[] reserved;  //备用
    }

    //TEV幅值图谱
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TEVAmplitude
    {
        /// <summary>
        /// Has no bandwidth or frequency slots; after maxLimit at offset 342 come amplitude,
        /// maxAmplitude, n and severity.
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
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] severity;  //严重性
        /// <summary>
        /// 338+8+8+4+4 = 362 bytes of fields, so 150 reserved bytes make 512.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 150)]
        public byte[] reserved;  //备用
    }

    //AC局放量图谱 
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ACFeaturePattern
    {
        /// <summary>
        /// Replaces the bandwidth fields with sensorType, n and frequency, and adds eight four-byte
        /// signal and noise statistics after the probabilities.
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
        [MarshalAs(UnmanagedType.U1)]
        public byte dataType;  //幅值数据类型
        public byte amplitudeUnit;  //幅值单位
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] minLimit;  //幅值最小限值
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] maxLimit;  //幅值最大限值
        [MarshalAs(UnmanagedType.U1)]
        public byte sensorType;  //传感器类型
        public int n;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] frequency;  //频率
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] PDTypeProbability;  //局放缺陷类型识别概率
        /// <summary>
        /// The eight four-byte fields from signalPeak to noiseF2 take 32 bytes in total.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] signalPeak;  //信号幅值峰值
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] signalRMS;  //信号幅值均方根
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] signalF1;  //信号F1值
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] signalF2;  //信号F2值
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] noisePeak;  //噪声幅值峰值
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] noiseRMS;  //噪声幅值均方根
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] noiseF1;  //噪声F1值
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] noiseF2;  //噪声F2值
        /// <summary>
        /// 347 bytes through sensorType, plus 4+4+8+32 = 395, plus 117 = 512.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 117)]
        public byte[] reserved;  //备用
    }

    //AC阵列图谱
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ACFlyPattern
    {
        /// <summary>
        /// Like ACPhasePattern but with an extra intervalUnit byte, so its reserved array is one
        /// byte shorter.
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
        [MarshalAs(UnmanagedType.U1)]
        public byte dataType;  //幅值数据类型
        public byte amplitudeUnit;  //幅值单位
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] minLimit;  //幅值最小限值
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] maxLimit;  //幅值最大限值
        [MarshalAs(UnmanagedType.U1)]
        public byte sensorType;  //传感器类型
        /// <summary>
        /// Sits at offset 347, right after sensorType, and pushes n to offset 348.
        /// </summary>
        public byte intervalUnit;  //间隔时间单位
        public int n;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] PDTypeProbability;  //局放缺陷类型识别概率
        /// <summary>
        /// 348+4+8 = 360 bytes of fields; 152 reserved make 512.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 152)]
        public byte[] reserved;  //备用
    }

    //AC相位谱
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ACPhasePattern
    {
        /// <summary>
        /// 347 bytes through sensorType, then n and the probabilities; there is no sample rate or
        /// interval field.
        /// </summary>
        public byte patternType;  //图谱类型
        public int dataLength;  //图谱内容长度
        public long fileGenerationTime;  //图谱生成时间
        [MarshalAs(UnmanagedType.U1)]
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
        [MarshalAs(UnmanagedType.U1)]
        public byte dataType;  //幅值数据类型
        [MarshalAs(UnmanagedType.U1)]
        public byte amplitudeUnit;  //幅值单位
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] minLimit;  //幅值最小限值
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] maxLimit;  //幅值最大限值
        [MarshalAs(UnmanagedType.U1)]
        public byte sensorType;  //传感器类型
        public int n;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] PDTypeProbability;  //局放缺陷类型识别概率
        /// <summary>
        /// 347+4+8 = 359; 153 here reaches 512.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 153)]
        public byte[] reserved;  //备用
    }

    //AC脉冲波形图谱
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ACWaveform
    {
        /// <summary>
        /// Same as ACPhasePattern plus an eight-byte sampleRate after n.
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
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] minLimit;  //幅值最小限值
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] maxLimit;  //幅值最大限值
        [MarshalAs(UnmanagedType.U1)]
        public byte sensorType;  //传感器类型
        public int n;
        public long sampleRate;  //采样率（Hz）
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] PDTypeProbability;  //局放缺陷类型识别概率
        /// <summary>
        /// 347+4+8+8 = 367; 145 here reaches 512.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 145)]
        public byte[] reserved;  //备用
    }

    //计量单位
    public enum AmplitudeUnit : byte
    {
        /// <summary>
        /// Byte codes for the amplitudeUnit field of each pattern block; none is defined for 0.
        /// </summary>
        dB = 0x01,
        dBm = 0x02,
        dBmV = 0x03,
        dBuV = 0x04,
        V = 0x05,
        mV = 0x06,
        uV = 0x07,
        percent = 0x08,
        A = 0x09,
        mA = 0x0A,
        uA = 0x0B,
        Ohm = 0x0C,
        mOhm = 0x0D,
        uOhm = 0x0E,
        mPerSqrSecond = 0x0F,
        mm = 0x10,
        degreeC = 0x11,
        degreeF = 0x12,
        Pa = 0x13,
        C = 0x14,
        mC = 0x15,
        uC = 0x16,
        nC = 0x17,
        pC = 0x18
    }

    //气象信息
    public enum Weather : byte
    {
        /// <summary>
        /// 255 is kept outside the 1 to 7 range used by the named conditions.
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
    /// Trailer written after the last pattern block: 32 reserved bytes and a four-byte int, 36
    /// bytes in total.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DatFileEnd
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] reserved;  //备用
        /// <summary>
        /// Stored as a signed int in the host's native byte order, like the other multi-byte
        /// fields.
        /// </summary>
        public int CRC;
    }
    #endregion
}
