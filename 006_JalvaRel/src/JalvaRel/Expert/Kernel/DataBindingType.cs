namespace Jalvarel.Expert.Kernel
{
    /// <summary>
    /// Тип привязки.
    /// </summary>
    public enum DataBindingType : byte
    {
        /// <summary>
        /// Устройства    
        /// </summary>
        InternalDeviceSignal = 0,

        /// <summary>
        /// Устройства    
        /// </summary>
        Device = 1,

        /// <summary>
        /// Подсистемы     
        /// </summary>
        Subsystem = 2,

        /// <summary>
        /// Внешнее устройства    
        /// </summary>
        ExternalDeviceSignal = 3,

        /// <summary>
        /// Использовать ссылку на другую привязку
        /// </summary>
        BindingShare = 4,
        RelatedDevice = 5,
        RelatedDeviceBySignal = 6,
        MirrorDevice = 7,

        // The names the diagnostic tools (021) give the same kinds: the device types a subsystem runs on, the stored
        // device values it reads, and the subsystems (rules) it depends on.
        DeviceType = Device,
        DatabaseValue = InternalDeviceSignal,
        SubRule = Subsystem,
        Condition = 8,
        Range = 9,
    }
}
