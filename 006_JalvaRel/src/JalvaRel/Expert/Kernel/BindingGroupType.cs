namespace Jalvarel.Expert.Kernel
{
    /// <summary>
    /// Тип привязчика.
    /// </summary>
    public enum BindingGroupType : byte
    {
        /// <summary>
        /// Не привязан
        /// </summary>
        None = 0,

        /// <summary>
        /// Обычная привязка к устройству
        /// </summary>
        DeviceKey = 1,

        /// <summary>
        /// Обычная привязка к тегу
        /// </summary>
        TagAddress = 2,

        /// <summary>
        /// Обязательная привязка к устройству
        /// </summary>
        DeviceKeyMandatory = 3,

        /// <summary>
        /// Обязательная привязка к тегу
        /// </summary>
        TagAddressMandatory = 4,

        // The names the diagnostic tools (021) give the same kinds: a device address is a tag address, an init
        // binding a mandatory one.
        DeviceAddress = TagAddress,
        InitDeviceKey = DeviceKeyMandatory,
        InitDeviceAddress = TagAddressMandatory,
    }
}
