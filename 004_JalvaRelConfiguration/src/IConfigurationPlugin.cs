using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace JalvaRel.Configuration
{
    /// <summary>
    /// Access levels passed to plugins; the declared order also fixes the numeric values 0 to 3.
    /// </summary>
    public enum AccessLevel
    {
        Monitor,
        User,
        Admin,
        /// <summary>
        /// Not a concrete level of its own; it asks for the highest level available.
        /// </summary>
        HighestAvailable,
        /// <summary>
        /// Read-only view of the settings.
        /// </summary>
        Show,
        /// <summary>
        /// The owner of the device: full access.
        /// </summary>
        Owner
    }

    public enum PluginType
    {
        /// <summary>
        /// плагин может распознавать и отображать настройки
        /// </summary>
        CanShow,
        /// <summary>
        /// плагин может только распознавать тип конфига
        /// </summary>
        TypeResolveOnly,
        /// <summary>
        /// плагин настройки устройства
        /// </summary>
        DeviceConfiguration,
        Configuration,
        /// <summary>
        /// распознаёт и показывает
        /// </summary>
        Both,
        /// <summary>
        /// плагин просмотра записей прибора
        /// </summary>
        RecionBrowser,
    }

    public interface IDeviceConfigurationPlugin
    {
        string TypeSoftware { get; }
        string TypeHardware { get; }
        //если нужна инициализация с процессом, перед попыткой открыть плагин - верните команду, иначе null
        string PreShowCommand { get; }
        // Возвращает либо null, либо конфиг прибора и описание, что нужно сделать
        ConfigurationResult Show(byte[] config, CultureInfo culture, AccessLevel access, object caller, object connectionSettingsCallback);

        /// <summary>
        /// Tells whether Show can display settings or the plugin only recognises the config type.
        /// </summary>
        PluginType Type { get; }
        /// <summary>
        /// Для ИХМ false, для остальных - true
        /// </summary>
        bool NeedWindowSetup { get; }
    }

    public interface IDeviceConfigurationPluginAsync : IDeviceConfigurationPlugin
    {
        Task<ConfigurationResult> ShowAsync(byte[] config, CultureInfo culture, AccessLevel access, object caller, object connectionSettingsCallback);
    }

    public interface IDeviceIdSetter : IDeviceConfigurationPlugin
    {
        /// <summary>
        /// SetterMethod names the method used for this plugin's id setup.
        /// </summary>
        void SetDeviceId(DeviceIdInfo deviceInfo);
        string SetterMethod { get; }
    }

    /// <summary>
    /// Native layout for the device id block: a 4-byte number, three 20-byte ids and 64 reserved
    /// bytes, 152 bytes in all with Pack = 4. Each array must hold exactly its SizeConst when
    /// marshalled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct stDeviceIDSetup
    {
        public uint DeviceNumber;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] CustomerID;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] PlantID;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] ObjectID;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] reserved;
    }
}

namespace JalvaRel.Configuration.Plugins
{
    /// <summary>
    /// Filter data as the native side expects it. With Pack = 4 the fields take 2 + 26 + 3 = 31
    /// bytes, padded to 32.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct stFilterParameters
    {
        public ushort DCGain;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        public short[] Taps;
        public byte CalculationError;
        public byte R1;
        public byte R2;
    }

    /// <summary>
    /// The returned IntPtr must point at memory that stays valid after the callback returns,
    /// because the native caller reads it after the managed frame is gone.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    public delegate IntPtr FirFilterTapCallback(int filterType,
                                                double f1,
                                                double f2);
}
