namespace Jalvarel.Expert.Kernel
{
    using System;
    using System.Collections.Generic;
    using JalvaRel.Data;
    using JalvaRel.Data.Processing;
    using JalvaRel.PdExpert;

    /// <summary>
    /// Представляет провайдер данных для анализаторов
    /// </summary>
    public interface ISubsysyemDataAdapter
    {

        #region Методы 

        /// <summary>
        /// Очистить кэш
        /// </summary>
        void ClearCache();

        /// <summary>
        /// Full partial discharge information for the caller over the given time span.
        /// </summary>
        FullPdInfo GetFullPdInfo(CallerInfo info, TimeSpan timespan);

        /// <summary>
        /// Принудительно заданные частоты фильтров для алгоритма уровня разряда. Необходимо если 
        /// при алгоритме фильтрации используется анализ по 10-ти.
        /// </summary>
        PdExpertSettings ForcedPdExpertSettings { set; get; }

        /// <summary>
        /// PD expert settings for the caller.
        /// </summary>
        PdExpertSettings GetPdExpertSettings(CallerInfo info);

        /// <summary>
        /// A custom variable is identified by three numeric keys and a string key. throwError
        /// selects whether a failure throws.
        /// </summary>
        List<ISignalValue> GetCustomVariableHistory(uint key_0, long key_1, uint key_2, string key_string, DateTime from, DateTime to, bool throwError);
        /// <summary>
        /// Writes a custom variable under the same four-part key. singleValue selects whether only
        /// one value is kept.
        /// </summary>
        void SetCustomVariable(uint key_0, long key_1, uint key_2, string key_string, float value, DateTime time, DateTime timespan, bool singleValue);

        /// <summary>
        /// Получает значения канала в период
        /// </summary>
        List<ISignalValue> GetHistory(ushort address, long deviceKey, DateTime from, DateTime to);

        /// <summary>
        /// Получают последнее на данный момент значение адреса у устройства.
        /// </summary>
        /// <param name="deviceKey">Ключ устройства.</param>
        /// <param name="address">Адрес сигнала.</param>
        /// <returns>Возвращается ноль, если за период данные не обнаружены.</returns>
        ISignalValue GetLastValue(long deviceKey, int address);

        /// <summary>
        /// Возвращает значение ближайшее заданному времени.
        /// </summary>
        ISignalValue GetClosestValue(long deviceKey, int address, DateTime time);

        /// <summary>
        /// Возвращает максимальный установленный порог для данного канала
        /// </summary>
        /// <param name="deviceKey">Ключ устройства.</param>
        /// <param name="address">Адрес сигнала.</param>
        /// <returns>Порог был установлен и не равен нулю. </returns>
        double GetHighestThreshold(long deviceKey, int address);

        /// <summary>
        /// Возвращает порог для адреса и ключа устройства.
        /// </summary>
        /// <param name="deviceKey">Ключ устройства.</param>
        /// <param name="address">Адрес сигнала.</param>
        /// <returns>Список тасок с Key - уровень порога и Value - порог. </returns>
        List<Tuple<int, double>> GetThresholds(long deviceKey, int address);

        /// <summary>
        /// Channel group settings of a device.
        /// </summary>
        List<GroupChanelSettings> GetGroupChannelSettings(long deviceUniqueKey);

        /// <summary>
        /// Channel number and name pairs of a device.
        /// </summary>
        IEnumerable<KeyValuePair<uint, string>> GetChannelNames(long deviceUniqueKey);

        string PRPDToBase64(PDDomain pulses, double w, double h, PRPDSettings settings);

        string LocationResultToBase64(MotorLocationResult result, double w, double h);

        /// <summary>
        /// Current state locks for the given device channels.
        /// </summary>
        List<ExpertStateLock> GetStateLocks(long deviceKey, IEnumerable<uint> channels);

        /// <summary>
        /// Number of events of a subsystem on a device channel between min and max.
        /// </summary>
        int GetEventCountBySubsystem(long deviceKey, int channel, int subsystemId, DateTime min, DateTime max, int? state = null);
        /// <summary>
        /// Object setting stored under key for the caller.
        /// </summary>
        string GetObjectSettings(CallerInfo info, string key);

        #endregion
    }
}
