using System.Collections.Generic;

using JalvaRel.Data;
using System.Threading.Tasks;

namespace JalvaRel.Server.Decimation
{
    /// <summary>
    /// Плагин слияния блоков децимации
    /// </summary>
    internal interface IDatasetMergePlugin
    {
        /// <summary>
        /// Поддерживаемые типы терминалов
        /// </summary>
        string[] DeviceTypes { get; }

        /// <summary>
        /// Выполнить слияние
        /// </summary>
        /// <param name="source">Данные, прочитанные с терминала</param>
        /// <returns>Набор данных, содержащий данные для хранения в БД</returns>
        Task<List<DeviceDecimationData>> MergeAsync(DeviceDecimationDataSeparated source);
    }
}
