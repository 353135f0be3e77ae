/*
 * Defines the byte layouts and code values used to turn frames and data-file pattern blocks into
 * raw bytes, and back, through Marshal. Every struct is sequential with Pack = 1, so the field
 * order and each ByValArray SizeConst fix the byte offsets exactly, with no padding. Enum fields
 * take the size of their underlying type. SDMTSFrameHeader comes to 43 bytes and DatFileEnd to 36.
 * Each pattern block from PRPD_PRPS to USER_DATA adds up to exactly 512 bytes, and its reserved
 * array absorbs whatever the named fields leave. All these blocks share one 346-byte prefix: type,
 * length, time, signal source, names and codes, channel, data type, unit and the two limits.
 */
using System;
using System.Runtime.InteropServices;

namespace TORROZO.Conversion
{
    #region 通用结构
    /// <summary>
    /// 数据内容格式
    /// </summary>
    public enum DataContentType : byte
    {
        /// <summary>
        /// Value 0, so a zeroed content-type byte reads as No; XML is 1 and JSON 2.
        /// </summary>
        No,
        XML,
        JSON,
    }

    /// <summary>
    /// 请求标志
    /// </summary>
    public enum RequestFlag : byte
    {
        /// <summary>
        /// Request is 0 and Response 1; the header keeps this flag in its fourth byte (offset 3),
        /// after the 1-byte version and the 2-byte serial number.
        /// </summary>
        Request,
        Response
    }

    /// <summary>
    /// 压缩标志
    /// </summary>
    public enum CompressionFlag : byte
    {
        /// <summary>
        /// The header stores this byte at offset 16, right after the 4-byte InstructionType at
        /// 12–15; 0 means no compression and 1 means GZIP.
        /// </summary>
        No,
        GZIP,
    }

    /// <summary>
    /// 加密标志
    /// </summary>
    public enum EncryptionFlag : byte
    {
        /// <summary>
        /// Stored at header offset 17; 0 is no encryption and 1 is encryption.
        /// </summary>
        No,
        Encryption,
    }

    /// <summary>
    /// SDMT传输数据帧头
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SDMTSFrameHeader
    {
        /// <summary>
        /// 版本号，用 8 个二进制数表示的顺序号, 应答时原值返回
        /// </summary>
        public byte VersionNumber;

        /// <summary>
        /// 流水号，用 16 个二进制数表示的顺序号, 应答时原值返回
        /// </summary>
        public UInt16 SerialNumber;

        /// <summary>
        /// 请求标志
        /// </summary>
        public RequestFlag RequestFlag;

        /// <summary>
        /// 数据包长，整个数据包长度
        /// </summary>
        public Int64 PacketLength;

        /// <summary>
        /// 指令类型，用 32 个二进制数表示的类型, 应答时设置第 1 个二进制位
        /// </summary>
        public InstructionType InstructionType;

        /// <summary>
        /// 压缩标志
        /// </summary>
        public CompressionFlag CompressionFlag;

        /// <summary>
        /// 加密标志
        /// </summary>
        public EncryptionFlag EncryptionFlag;

        /// <summary>
        /// The sixteen single-byte fields r1 to r16 fill offsets 18 through 33, so DataContentType
        /// lands at 34 and DataContentLength at 35–42; adding or removing one shifts both and
        /// changes the 43-byte header size.
        /// </summary>
        public byte r1;
        public byte r2;
        public byte r3;
        public byte r4;
        public byte r5;
        public byte r6;
        public byte r7;
        public byte r8;
        public byte r9;
        public byte r10;
        public byte r11;
        public byte r12;
        public byte r13;
        public byte r14;
        public byte r15;
        public byte r16;

        /// <summary>
        /// 数据内容格式 用 8 个二进制数表示数据内容格式，不少于 1 个字节, 应答时原值返回
        /// </summary>
        public DataContentType DataContentType;

        /// <summary>
        /// 数据内容长度 用 64 个二进制数表示的类型, 应答时原值返回
        /// </summary>
        public Int64 DataContentLength;

    }

    /// <summary>
    /// 指令类型
    /// </summary>
    public enum InstructionType : uint
    {
        /// <summary>
        /// 数据上送项目基本信息及功能指标要求，CAD下发数据的任务包。
        /// </summary>
        CADSendingTask = 1,
        /// <summary>
        /// 任务准备好时发送应答指令。
        /// </summary>
        APPconfirmReceivedTask = 0x80000001,
        /// <summary>
        /// 心跳(CAD与APP之间默认为5秒发送一次)
        /// </summary>
        Heartbeat = 2,
        /// <summary>
        /// 数据上传指令，下发上传命令后，该指令用于上传数据包
        /// </summary>
        AppDataUpload = 3,
        /// <summary>
        /// CAD 收到图谱后发 UDP 应答确认
        /// </summary>
        CADConfirmReceivedData = 0x80000003,
        /// <summary>
        /// 检索数据请求
        /// </summary>
        CadSearchDataRequest = 0x101,
            /// <summary>
        /// 检索数据响应
        /// </summary>
        CadSearchDataResponse = 0x80000101,
    }

    /// <summary>
    /// 检索结果
    /// </summary>
    public enum CadSearchResult : int
    {
        /// <summary>
        /// Stored as an int and spaced by 100 rather than contiguous, so casting an arbitrary int
        /// such as 250 gives an unnamed value instead of failing.
        /// </summary>
        CRC = 100,
        OK = 200,
        NoCompletedPoints = 300,
        CantFindMainTask = 400,
        NotAllPointsAreCompleted = 500
    }

    #endregion

    /// <summary>
    /// 图谱类型
    /// </summary>
    public enum PatternType : int
    {
        /// <summary>
        /// 本体同步给出的图谱类型
        /// </summary>
        Multi = 0,

        /// <summary>
        /// 高频多幅图谱数据
        /// </summary>
        HF_Multi = 16,
        /// <summary>
        /// 高频脉冲时间-幅值分布图谱
        /// </summary>
        HF_PRPD = 17,
        /// <summary>
        /// Codes come in groups of 16 whose high nibble marks the family: 0x10–0x13 for HF,
        /// 0x20–0x23 for UHF, 0x30–0x36 for AC and 0x40–0x43 for TEV. For example, 19 / 16 = 1 puts
        /// HF_Waveform with HF_Multi.
        /// </summary>
        HF_PRPS = 18,
        /// <summary>
        /// 高频脉冲波形图谱
        /// </summary>
        HF_Waveform = 19,

        /// <summary>
        /// The UHF group is 32–35; each code fits the one-byte patternType field of the blocks
        /// below.
        /// </summary>
        UHF_Multi = 32,
        UHF_PRPD = 33,
        UHF_PRPS = 34,
        UHF_Peak = 35,

        AC_Multi = 48,
        AC_Feature = 49,
        AC_Phase = 50,
        AC_Pulse = 51,
        /// <summary>
        /// Flight-time pattern; it is stored as AC_Pulse, in the ACFlyPattern block.
        /// </summary>
        AC_Flytime = AC_Pulse,
        /// <summary>
        /// This is a third name for 51, next to AC_Pulse and AC_Flytime. Because all three are the
        /// same constant, a switch cannot list them as separate cases.
        /// </summary>
        AC_Fly = AC_Pulse,
        AC_Waveform = 52,
        AC_PRPD = 53,
        AC_PRPS = 54,

        TEV_Multi = 64,
        /// <summary>
        /// AC_TEV below is bound to this value, so a patternType byte of 65 equals both names.
        /// </summary>
        TEV_Amp = 65,
        /// <summary>
        /// TEV amplitude pattern under the name the Zaltadex export uses.
        /// </summary>
        AC_TEV = TEV_Amp,
        TEV_PRPD = 66,
        TEV_PRPS = 67,

        /// <summary>
        /// 144 is 0x90, well outside the 16–67 measurement codes; like every code in this enum, it
        /// stays within a byte.
        /// </summary>
        USER_DATA = 144,
    }

    /// <summary>
    /// 数据文件分类
    /// </summary>
    public enum DatFileClass : byte
    {
        /// <summary>
        /// Values 1 to 9 are the named classes, and 254 and 255 sit at the top of the byte range.
        /// 255 is what DatfileHeader.Class reports when its reserved array is null.
        /// </summary>
        Corona = 1,
        Floating = 2,
        Surface = 3,
        Internal = 4,
        Particle = 5,
        External = 6,
        Repetitive = 7,
        FloatingNarrow = 8,
        Vibration = 9,
        Unloaded = 254,
        Undefined = 255,
    }

    /// <summary>
    /// 天气
    /// </summary>
    public enum Weather : byte
    {
        /// <summary>
        /// Default and Unknow are both 255, so a weather byte of 255 reads as either. Named
        /// conditions run from 1 to 7, and 0 has no name.
        /// </summary>
        Default = 255,
        Unknow = Default,
        Sunny = 1,
        Overcast = 2,
        Rainy = 3,
        Snowy = 4,
        Fogy = 5,
        Thunder = 6,
        Cloudy = 7,
    }

    /// <summary>
    /// 信号源
    /// </summary>
    public enum SignalSource : int
    {
        /// <summary>
        /// Declared as int, while the pattern blocks keep signalSource in one byte, so an explicit
        /// cast is needed in both directions.
        /// </summary>
        equipment = 1,
        noise = 2,
    }

    /// <summary>
    /// 任务文件提供方
    /// </summary>
    public enum TaskProviderXml : int
    {
        /// <summary>
        /// Default is 0, so a zero-initialised field of this type reads as Default.
        /// </summary>
        Default = 0,
        Caldario = 1,
        Nortaza = 2,
        Shanghai = 3,
    }

    /// <summary>
    /// 任务文件节点分组
    /// </summary>
    public enum TaskXmlGroup : int
    {
        /// <summary>
        /// Groups run from 0 to 4 in declaration order. The equipment member here is unrelated to
        /// SignalSource.equipment despite the shared name.
        /// </summary>
        main_task = 0,
        sub_task = 1,
        clearance = 2,
        test_point = 3,
        equipment = 4,
    }

    /// <summary>
    /// 任务检测类型
    /// </summary>
    public enum TaskXmlType : byte
    {
        /// <summary>
        /// Stored in a byte: 0 is none, 1 to 9 are the named kinds, and 252 to 255 take the top of
        /// the byte range.
        /// </summary>
        none = 0,
        infrared = 1,
        GISAcoustic = 2,
        GISUHF = 3,
        SwitchgearAcoustic = 4,
        SwitchgearTEV = 5,
        TransformerUHF = 6,
        TransformerAE = 7,
        TransformerHF = 8,
        CableHF = 9,
        PanelAA = 252,
        HF0 = 253,
        HF = 254,
        Other = 255,
    }

    /// <summary>
    /// Datfile文件结尾。
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DatFileEnd
    {
        /// <summary>
        /// 预留。
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] reserved;

        /// <summary>
        /// CRC32校验
        /// </summary>
        public int CRC;
    }

    /// <summary>
    /// 通用基本结构。
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PRPD_PRPS
    {
        /// <summary>
        /// 类型
        /// </summary>
        public byte patternType;
        /// <summary>
        /// 数据长度
        /// </summary>
        public int dataLength;
        /// <summary>
        /// 图谱生成时间
        /// </summary>
        public long patternGenerationTime;
        /// <summary>
        /// 信号源
        /// </summary>
        public byte signalSource;
        /// <summary>
        /// 设备名称
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] HVEquipmentName;
        /// <summary>
        /// 设备编码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] HVEquipmentCode;
        /// <summary>
        /// 测量点名称
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] testPositionName;
        /// <summary>
        /// 测量点编码
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] testPositionCode;
        /// <summary>
        /// 通道号
        /// </summary>
        public short channel;
        /// <summary>
        /// 数据类型
        /// </summary>
        public byte dataType;
        /// <summary>
        /// 幅值单位
        /// </summary>
        public byte amplitudeUnit;
        ////幅值范围
        /// <summary>
        /// 幅值下限
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] minLimit;
        /// <summary>
        /// 幅值上限
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] maxLimit;
        /// <summary>
        /// 中心点带宽号
        /// </summary>
        public byte bandwidth;
        /// <summary>
        /// 频率下限
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] lowerFrequency;
        /// <summary>
        /// 频率上限
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] higherFrequency;
        /// <summary>
        /// 相位分档
        /// </summary>
        public int m;
        /// <summary>
        /// 幅值分档
        /// </summary>
        public int n;
        /// <summary>
        /// Its 4 bytes at offsets 363–366 sit between n and PDTypeProbability. Removing it would
        /// shift every later field and leave the block short of 512 bytes.
        /// </summary>
        public int p;
        /// <summary>
        /// 极性
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] PDTypeProbability;
        /// <summary>
        /// 关联工频噪声信息
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 54)]
        public byte[] linkedNoiseData;
        /// <summary>
        /// 预留
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 83)]
        public byte[] reserved;
    }

    /// <summary>
    /// 通用基本结构
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ACWaveform
    {
        /// <summary>
        /// ACWaveform leaves the shared prefix after maxLimit (offset 346). It then has sensorType
        /// at 346, an int n at 347 and an 8-byte sampleRate at 351, with no frequency band and no
        /// linkedNoiseData, which is why its reserved tail is 145 bytes.
        /// </summary>
        public byte patternType;
        /// <summary>
        /// 数据长度
        /// </summary>
        public int dataLength;
        /// <summary>
        /// 图谱生成时间
        /// </summary>
        public long fileGenerationTime;
        /// <summary>
        /// 信号源
        /// </summary>
        public byte signalSource;
        /// <summary>
        /// 设备名称
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] HVEquipmentName;

        /// <summary>
        /// Marshal copies each ByValArray as exactly SizeConst bytes, here 32, so these arrays are
        /// fixed slots rather than variable-length text.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] HVEquipmentCode;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] testPositionName;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] testPositionCode;

        /// <summary>
        /// A 2-byte short at offset 334, the same position in every pattern block, directly after
        /// the four name and code arrays.
        /// </summary>
        public short channel;
        /// <summary>
        /// Holds a DataType code as a raw byte; for example, 6 is type_float, also named FLOAT and
        /// Single.
        /// </summary>
        public byte dataType;
        /// <summary>
        /// Holds a raw AmplitudeUnit code, such as 1 for dB or 24 for pC.
        /// </summary>
        public byte amplitudeUnit;
        /// <summary>
        /// Four raw bytes at offset 338. UHFPeakPattern declares the same offset as a float, so
        /// this slot is exactly float-sized.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] minLimit;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] maxLimit;

        /// <summary>
        /// One byte at offset 346; U1 matches how a byte field would be marshalled anyway.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public byte sensorType;

        /// <summary>
        /// n sits at 347 and sampleRate at 351. Both are unaligned because Pack = 1 removes all
        /// padding.
        /// </summary>
        public int n;

        public long sampleRate;

        /// <summary>
        /// 极性类型
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] PDTypeProbability;

        /// <summary>
        /// These 145 bytes bring ACWaveform to 512; a field added above must take its size out of
        /// this count.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 145)]
        public byte[] reserved;
    }

    /// <summary>
    /// 数据类型
    /// </summary>
    public enum DataType : byte
    {
        /// <summary>
        /// Codes run from 0 to 7 in declaration order: Default 0, int8 1, uint8 2, int16 3, int32
        /// 4, int64 5, float 6 and double 7.
        /// </summary>
        Default,
        type_int8,
        type_uint8,
        type_int16,
        type_int32,
        type_int64,
        type_float,
        type_double,
        /// <summary>
        /// Names the converters use for the same codes.
        /// </summary>
        Byte = type_uint8,
        /// <summary>
        /// INT32 and int32 are both 4, FLOAT and Single are both 6, Byte is 2 and int8 is 1; int16,
        /// int64 and double have no second name.
        /// </summary>
        INT32 = type_int32,
        FLOAT = type_float,
        int8 = type_int8,
        int32 = type_int32,
        Single = type_float,
    }

    /// <summary>
    /// 幅值单位
    /// </summary>
    public enum AmplitudeUnit : byte
    {
        /// <summary>
        /// Codes start at 1, so a unit byte of 0 has no name.
        /// </summary>
        dB = 1,
        dBm = 2,
        dBmV = 3,
        dBuV = 4,
        V = 5,
        mV = 6,
        uV = 7,
        percent = 8,
        A = 9,
        mA = 10,
        uA = 11,
        Ohm = 12,
        mOhm = 13,
        uOhm = 14,
        mPerSqrSecond = 15,
        mm = 16,
        degreeC = 17,
        degreeF = 18,
        Pa = 19,
        C = 20,
        mC = 21,
        uC = 22,
        nC = 23,
        pC = 24,
    }

    /// <summary>
    /// pd极性类型
    /// </summary>
    public enum PDType : byte
    {
        /// <summary>
        /// The codes run from 0 (normal) to 7 (unknown), eight in all, in the same order the
        /// PDTypeProbability comments list, and each of those arrays is eight bytes long.
        /// </summary>
        normal,
        corona,
        floating,
        surface,
        inter,
        particle,
        noise,
        unknown,
    }

    /// <summary>
    /// 通用基本结构
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct HFWaveform
    {
     /// <summary>
     /// 类型
     /// </summary>
        public byte patternType;
        /// <summary>
        /// 数据长度
        /// </summary>
        public int dataLength;
        /// <summary>
        /// 图谱生成时间
        /// </summary>
        public long fileGenerationTime;
        /// <summary>
        /// 信号源
        /// </summary>
        public byte signalSource;
        /// <summary>
        /// 设备名称
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] HVEquipmentName;

        /// <summary>
        /// HFWaveform keeps the prefix through maxLimit, then places the band at 346–354
        /// (bandwidth, then two 4-byte frequency limits). After that come the ints n at 355 and m
        /// at 359, and sampleRate at 363.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] HVEquipmentCode;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] testPositionName;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] testPositionCode;

        /// <summary>
        /// 通道代号
        /// </summary>
        public short channel;

        /// <summary>
        /// 数据类型
        /// </summary>
        public byte dataType;

        /// <summary>
        /// 幅值单位
        /// </summary>
        public byte amplitudeUnit;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] minLimit;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] maxLimit;

        //频带信息
        /// <summary>
        /// 中心点带宽号
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public byte bandwidth;
        /// <summary>
        /// 频率下限
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] lowerFrequency;

        /// <summary>
        /// 频率上限
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] higherFrequency;

        /// <summary>
        /// 采样点数
        /// </summary>
        public int n;
        /// <summary>
        /// Its 4 bytes at offset 359 push sampleRate to 363 and PDTypeProbability to 371, which
        /// leaves only 79 reserved bytes.
        /// </summary>
        public int m;
        /// <summary>
        /// 采样率
        /// </summary>
        public long sampleRate;
        /// <summary>
        /// 极性类型
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] PDTypeProbability;
        /// <summary>
        /// 关联工频噪声信息
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 54)]
        public byte[] linkedNoiseData;

        /// <summary>
        /// 预留
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 79)]
        public byte[] reserved;
    }

    /// <summary>
    /// 通用基本结构
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct UHFPeakPattern
    {

        /// <summary>
        /// Here the limits and band edges are declared as float instead of 4-byte arrays. Each
        /// still marshals to 4 bytes, so offsets match HFWaveform up to higherFrequency, which ends
        /// at 354.
        /// </summary>
        public byte patternType;
        public int dataLength;
        public long fileGenerationTime;
        public byte signalSource;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] HVEquipmentName;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] HVEquipmentCode;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] testPositionName;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] testPositionCode;

        public short channel;
        public byte dataType;
        public byte amplitudeUnit;
        public float minLimit;
        public float maxLimit;
        //频带信息
        /// <summary>
        /// 中心点带宽号
        /// </summary>
        public byte bandwidth;
        public float lowerFrequency;   //频率下限
        public float higherFrequency;     //频率上限
        /// <summary>
        /// An int at offset 355; PDTypeProbability follows at 359, linkedNoiseData at 367 and the
        /// 91 reserved bytes at 421.
        /// </summary>
        public int m;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] PDTypeProbability;

        /// <summary>
        /// 关联工频噪声信息
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 54)]
        public byte[] linkedNoiseData;

        /// <summary>
        /// 预留
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 91)]
        public byte[] reserved;

    }

    /// <summary>
    /// 通用基本结构
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ACFeaturePattern
    {
        /// <summary>
        /// After sensorType (346) and n (347), this block places frequency at 351 and
        /// PDTypeProbability at 355. Four 4-byte signal values follow at 363–378, the band starts
        /// at 379, linkedNoiseData at 388, and the 70 reserved bytes restore the 512 total.
        /// </summary>
        public byte patternType;
        public int dataLength;
        public long fileGenerationTime;
        public byte signalSource;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] HVEquipmentName;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] HVEquipmentCode;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] testPositionName;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] testPositionCode;

        public short channel;
        [MarshalAs(UnmanagedType.U1)]
        public byte dataType;
        public byte amplitudeUnit;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] minLimit;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] maxLimit;

        [MarshalAs(UnmanagedType.U1)]
        public byte sensorType;

        /// <summary>
        /// 通道数据个数/周波数,因此也是通道工频同步的周波数
        /// </summary>
        public int n;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] frequency;
        /// <summary>
        /// 极性=正常，电晕，悬浮，沿面，内部，颗粒，干扰，未知.port.datatype
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] PDTypeProbability;

        /// <summary>
        /// 正弦波信号大小*100
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] signalPeak;

        /// <summary>
        /// 正弦波信号大小*100
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] signalRMS;

        //谐波信息
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] signalF1;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] signalF2;

        //频带信息
        /// <summary>
        /// 中心点带宽号
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public byte bandwidth;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] lowerFrequency;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] higherFrequency;

        /// <summary>
        /// 关联工频噪声信息
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 54)]
        public byte[] linkedNoiseData;

        /// <summary>
        /// 预留
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 70)]
        public byte[] reserved;
    }

    /// <summary>
    /// 通用基本结构
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ACFlyPattern
    {
        /// <summary>
        /// Matches ACPhasePattern except for the extra one-byte intervalUnit at 347. That byte
        /// moves n to 348 and PDTypeProbability to 352 and cuts the reserved tail to 152.
        /// </summary>
        public byte patternType;
        public int dataLength;
        public long fileGenerationTime;
        public byte signalSource;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] HVEquipmentName;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] HVEquipmentCode;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] testPositionName;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] testPositionCode;

        public short channel;
        [MarshalAs(UnmanagedType.U1)]
        public byte dataType;
        public byte amplitudeUnit;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] minLimit;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] maxLimit;

        [MarshalAs(UnmanagedType.U1)]
        public byte sensorType;

        //一次循环图谱时间轴的时间单位（曲波图参数）秒
        public byte intervalUnit;

        //通道的数据个数（曲波图参数）
        public int n;

        /// <summary>
        /// 极性=正常，电晕，悬浮，沿面，内部，颗粒，干扰，未知.port.datatype
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] PDTypeProbability;

        /// <summary>
        /// 预留
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 152)]
        public byte[] reserved;
    }

    /// <summary>
    /// 通用基本结构
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ACPhasePattern
    {
        /// <summary>
        /// After sensorType come n at 347 and PDTypeProbability at 351, and the 153 reserved bytes
        /// make up the rest of the 512.
        /// </summary>
        public byte patternType;
        public int dataLength;
        public long fileGenerationTime;
        [MarshalAs(UnmanagedType.U1)]
        public byte signalSource;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] HVEquipmentName;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] HVEquipmentCode;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] testPositionName;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] testPositionCode;

        public short channel;
        [MarshalAs(UnmanagedType.U1)]
        public byte dataType;
        [MarshalAs(UnmanagedType.U1)]
        public byte amplitudeUnit;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] minLimit;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] maxLimit;

        [MarshalAs(UnmanagedType.U1)]
        public byte sensorType;

        public int n;

        /// <summary>
        /// 极性=正常，电晕，悬浮，沿面，内部，颗粒，干扰，未知.port.datatype
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] PDTypeProbability;

        /// <summary>
        /// 预留
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 153)]
        public byte[] reserved;
    }

    /// <summary>
    /// 通用基本结构
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TEVAmplitude
    {
        /// <summary>
        /// This block has no band and no PDTypeProbability. After the prefix come amplitude (346),
        /// maxAmplitude (350), n (354) and linkedNoiseData (358), leaving 100 reserved bytes.
        /// </summary>
        public byte patternType;
        public int dataLength;
        public long fileGenerationTime;
        public byte signalSource;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] HVEquipmentName;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] HVEquipmentCode;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] testPositionName;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] testPositionCode;

        public short channel;
        public byte dataType;
        public byte amplitudeUnit;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] minLimit;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] maxLimit;

        //实时幅值和最大幅值
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] amplitude;                  //实时幅值

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] maxAmplitude;                    //过去某段时间内的的最大幅值

        /// <summary>
        /// 通道数据个数
        /// </summary>
        public int n;

        /// <summary>
        /// 关联工频噪声信息
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 54)]
        public byte[] linkedNoiseData;

        /// <summary>
        /// 预留
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100)]
        public byte[] reserved;
    }

    /// <summary>
    /// UserData结构
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct USER_DATA
    {
        /// <summary>
        /// 类型
        /// </summary>
        public byte patternType;
        /// <summary>
        /// 数据长度
        /// </summary>
        public int dataLength;
        /// <summary>
        /// 图谱生成时间
        /// </summary>
        public long patternGenerationTime;
        /// <summary>
        /// 信号源
        /// </summary>
        public byte signalSource;
        /// <summary>
        /// 设备名称
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] HVEquipmentName;

        /// <summary>
        /// Laid out like PRPD_PRPS through the band edges, which end at 354. PayloadSize at 355 and
        /// the 4-byte UserDataType at 359 then occupy the bytes where PRPD_PRPS keeps m and n, so
        /// reserved shrinks to 87.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] HVEquipmentCode;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] testPositionName;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] testPositionCode;

        public short channel;
        public byte dataType;
        public byte amplitudeUnit;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] minLimit;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] maxLimit;

        //频带信息
        /// <summary>
        /// 中心点带宽号
        /// </summary>
        public byte bandwidth;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] lowerFrequency;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] higherFrequency;

        /// <summary>
        /// 用户数据长度
        /// </summary>
        public int PayloadSize;
        /// <summary>
        /// 用户数据类型
        /// </summary>
        public USER_DATA_Type UserDataType;

        /// <summary>
        /// 极性类型
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] PDTypeProbability;

        /// <summary>
        /// 关联工频噪声信息
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 54)]
        public byte[] linkedNoiseData;

        /// <summary>
        /// 预留
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 87)]
        public byte[] reserved;
    }

    /// <summary>
    /// 用户数据类型定义
    /// </summary>
    public enum USER_DATA_Type : int
    {
        /// <summary>
        /// 压缩后的周期窗口波形。
        /// </summary>
        CompressedSuncWaveform = 0x100,
    }
}
