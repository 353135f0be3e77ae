using System;
using JalvaRel.Data;

namespace DALNORIO.Data.Common {
    /// <summary>
    /// Чувствительность УВЧ диапазона
    /// </summary>
    public enum enHFGain : byte {
        /// <summary>
        /// The codes are hardware values and do not follow the multiplier order: Gain_x1 is 0x02
        /// and Gain_x2 is 0x01. Never compare or sort gains by their numeric value, and never
        /// renumber them.
        /// </summary>
        Undefined = 0x00,
        /// <summary>
        /// ослабление 10 дБ
        /// </summary>
        Gain_x1 = 0x02,
        /// <summary>
        /// ослабление 20 дБ
        /// </summary>
        Gain_x2 = 0x01,

        /// <summary>
        /// ослабление 14 дБ
        /// </summary>
        Gain_x4 = 0x03,
        /// <summary>
        /// ослабление 22 дБ
        /// </summary>
        Gain_x8 = 0x0B
    };

    /// <summary>
    /// Тип измерения
    /// </summary>
    public enum enMeasurementType : byte
    {
        /// <summary>
        /// Измерение УВЧ
        /// </summary>
        UHF = 0x00,
        /// <summary>
        /// Измерение ВЧ
        /// </summary>
        HF = 0x01,
        /// <summary>
        /// Измерения по постоянному напряжению
        /// </summary>
        AC = 0x02,
        /// <summary>
        /// Измерение ТЭВ по каналу 1
        /// </summary>
        TEV1 = 0x03,
        /// <summary>
        /// Измерение ТЭВ по каналу 2
        /// </summary>
        TEV2 = 0x04,
        /// <summary>
        /// Измерение ТЭВ по каналу 3
        /// </summary>
        TEV3 = 0x05,
        /// <summary>
        /// Измерение АЭ
        /// </summary>
        AE = 0x06,
        /// <summary>
        /// These members continue the byte numbering after AE at 7 to 11. New types must take
        /// unused codes because the value is exchanged as a single byte.
        /// </summary>
        TEV0 = 7,
        AE1 = 8,
        HF0 = 9,
        UHF1 = 10,
        UHF2 = 11,
        UHF50 = 12,
        UHFEmulator = 13,
        /// <summary>
        /// None sits at 255, the top of the byte range, so that it stays apart from the real
        /// measurement codes.
        /// </summary>
        None = 255,
    }

    /// <summary>
    /// Фильтр
    /// </summary>
    public enum enUHFFilter : ushort
    {
        /// <summary>
        /// Через полосу филтьтра пропускается диапазон частот в полосе 60-4000Мгц
        /// </summary>
        Filter_FULL = 0x0000,

        /// <summary>
        /// Через полосу фильтра пропускается диапазон частот в полосе 1500-4000Мгц
        /// </summary>
        Filter_HIGH = 0x0001,
        /// <summary>
        /// Через полосу фильтра пропускается диапазон частот в полосе 60-1000Мгц
        /// </summary>
        Filter_LOW = 0x0002,

        /// <summary>
        /// Неопределен
        /// </summary>
        Filter_Unused = 0xFFFF,
    }

    /// <summary>
    /// Выбор паттерна
    /// </summary>
    public enum enMeasurePattern : byte
    {
        /// <summary>
        /// Отправлять структуру с выбранным
        /// </summary>
        PATTERN_SELECTED = 0x00,
        /// <summary>
        /// Отправлять TEV1 и AC структурой DataSet_t
        /// </summary>
        PATTERN_TEV1_AC = 0x01,
        /// <summary>
        /// Отпрапвлять одновременно несколько структур
        /// </summary>
        PATTERN_ALL = 0x02
    }

    /// <summary>
    /// Команды
    /// </summary>
    public enum enServiceCmd : byte
    {
        /// <summary>
        /// A command is sent as one byte. CMD_NONE is zero, so a zeroed or default field means no
        /// command is issued.
        /// </summary>
        CMD_NONE = 0,
        CMD_CLEAR_CNT = 1
    }

    /// <summary>
    /// Канал измерения
    /// </summary>
    public enum enMeasurementChannel : byte
    {
        /// <summary>
        /// Channel numbering starts at zero and does not line up with enMeasurementType. Tev1 is
        /// 0x00 here but TEV1 is 0x03 there, so convert explicitly rather than cast between them.
        /// </summary>
        Tev1 = 0x00,
        Tev2 = 0x01,
        Tev3 = 0x02,
        Ac1 = 0x03
    }

    /// <summary>
    /// Скорости передачи по UART
    /// </summary>
    public enum enUartBaudRate : byte
    {
        /// <summary>
        /// 115200 takes code 0x00, so a zeroed setting selects it. The remaining codes are not in
        /// ascending speed order past 9600.
        /// </summary>
        UART_BDR_115200 = 0x00,
        UART_BDR_9600 = 0x01,
        UART_BDR_19200 = 0x02,
        UART_BDR_38400 = 0x03,
        UART_BDR_57600 = 0x04,
    };

    /// <summary>
    /// Калибровочные константы
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 4)]
    public struct stCalibration
    {
        /// <summary>
        /// Клффициент K1
        /// </summary>
        public float K1;

        /// <summary>
        /// Коэффициент K2
        /// </summary>
        public float K2;

        /// <summary>
        /// Коэффициенты С
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 3)]

        public float[] C;

        /// <summary>
        /// Зарезервировано
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 8)]
        float[] reserved;
    }


    /// <summary>
    /// Калибровочные константы компактные
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct stCalibrationCompact
    {
        /// <summary>
        /// Клффициент K1
        /// </summary>
        public float K1;

        /// <summary>
        /// Коэффициент K2
        /// </summary>
        public float K2;

        /// <summary>
        /// Коэффициенты С
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 3)]
        public float[] C;        
    }    

    /// <summary>
    /// Структура настроек
    /// </summary>
    public struct stMeasureConfig
    {
        /// <summary>
        /// Оифер фильтра
        /// </summary>
        public enUHFFilter filter;

        /// <summary>
        /// Центральная частота измерений
        /// </summary>
        public float Freq;

        /// <summary>
        /// Выбор фильтра
        /// </summary>
        public NoiseFilter NoiseFilter;
        /// <summary>
        /// Синхронизация
        /// </summary>
        public SyncType SyncType;

        /// <summary>
        /// Reserv
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 26)]
        byte[] reserv;
    }

    /// <summary>
    /// Структура настроек компактный
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct stMeasureConfigCompact
    {
        /// <summary>
        /// Офер фильтра
        /// </summary>
        public enUHFFilter filter;

        /// <summary>
        /// Центральная частота измерений
        /// </summary>
        public float Freq;

        /// <summary>
        /// Выбор фильтра
        /// </summary>
        public NoiseFilter NoiseFilter;
        /// <summary>
        /// Синхронизация
        /// </summary>
        public SyncType SyncType;
    }

    /// <summary>
    /// Pack = 1 puts the fields back to back in declaration order. Any reordering or type change
    /// shifts every later offset that the other side of the exchange reads.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct stHeaderExtended
    {
        public float Temperature;
        public float Humidity;
        public enHFGain Gain;
        /// <summary>
        /// This gain is signed, unlike the byte-based enHFGain above, so negative values are valid
        /// here.
        /// </summary>
        public sbyte aco_gain;
        public DALNORIOMeasurementBoard calibration_device_code;
        /// <summary>
        /// Marshalling expects this array to hold exactly 30 bytes, so allocate it at that size
        /// before converting the struct.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 30)]
        public byte[] Reserve;
    }

    /// <summary>
    /// Структура заголока набора данных
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct stDatasetHeader
    {
        /// <summary>
        /// Разрешение фазы в усторйсве
        /// </summary>
        public byte phase_res;

        /// <summary>
        /// Разрешение амплитуды в устройстве
        /// </summary>
        public byte ampl_res;

        /// <summary>
        /// Максимальное значение амплиутды АЦП
        /// </summary>
        public byte amp_max_adc;

        /// <summary>
        /// Минимальное значение амшоиту АЦП
        /// </summary>
        public byte amp_min_adc;

        /// <summary>
        /// Флаги:
        /// bit 0 - наличие данных по контрастности
        /// bit 1 - результаты измерения АЭ
        /// </summary>
        public byte flags;

        /// <summary>
        /// Калибровочный коэффициент K1
        /// </summary>
        public float K1;

        /// <summary>
        /// Калибровочный коэффициент K2
        /// </summary>
        public float K2;

        /// <summary>
        /// Калибровочный коэффициент C1
        /// </summary>
        public float C1;

        /// <summary>
        /// Калибровочный коэффициент C2
        /// </summary>
        public float C2;

        /// <summary>
        /// Калибровочный коэффициент C3
        /// </summary>
        public float C3;

        /// <summary>
        /// Кол-во импульсов
        /// </summary>
        public ushort PulseCount;

        /// <summary>
        /// Продолжительность
        /// </summary>
        public ushort Duration;

        /// <summary>
        /// Тип измерения УВЧ,ВЧ,АС,ТЕВ1-3
        /// </summary>
        public enMeasurementType Type;

        /// <summary>
        /// Количество точек для сохранения в отчетной документации
        /// </summary>
        public ushort MaxCount;

        /// <summary>
        /// Температура
        /// </summary>
        public sbyte Temperature;

        /// <summary>
        /// Частота дискретизации
        /// </summary>
        public ushort Freq;
    }

    /// <summary>
    /// Структура NetInfo модуля WIZNet
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 4)]
    public struct wiz_NetInfo
    {
        /// <summary>
        /// Every field except dhcp is a byte array, so Pack = 4 adds no padding between them. mac
        /// sits at offset 0, and ip, sn, gw and dns sit at 6, 10, 14 and 18.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] mac;

        /// <summary>
        /// The IPv4 address is held as four bytes in the array's index order.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] ip;

        /// <summary>
        /// sn holds four bytes in the same form as ip and gw.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] sn;

        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] gw;

        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] dns;

        /// <summary>
        /// dhcp follows dns at offset 22. Its enum does not define zero, so a default-constructed
        /// struct carries a mode that matches neither member.
        /// </summary>
        public dhcp_mode dhcp;
    }

    /// <summary>
    /// IP настройки : Статика/DHCP
    /// </summary>
    public enum dhcp_mode : byte
    {
        /// <summary>
        /// Numbering starts at 1, which makes NETINFO_DHCP equal to 2. Zero is left with no
        /// meaning.
        /// </summary>
        NETINFO_STATIC = 1,
        NETINFO_DHCP
    }
}
