namespace JalvaRel.Server.DB
{
    /// <summary>
    /// Tags passed to Resolve. EnergyUHF is the only tag and equals 0, the default value.
    /// </summary>
    internal enum AddressResolverAddress
    {
        EnergyUHF
    }

    /// <summary>
    /// Интерфейс преобразования адресов
    /// </summary>
    internal interface IAddressResolver
    {
        /// <summary>
        /// Поддерживаемые устройства
        /// </summary>
        string[] Devices { get; }

        /// <summary>
        /// Вычисляет адрес данных для устройства
        /// </summary>
        /// <param name="tag">Данные для вычисления</param>
        /// <param name="channel">Канал</param>
        /// <returns>Адрес</returns>
        int? Resolve(AddressResolverAddress tag, int channel);
    }
}
