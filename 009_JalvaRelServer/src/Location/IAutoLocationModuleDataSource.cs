using JalvaRel.Data;
using System;
using System.Collections.Generic;

namespace JalvaRel.Server.Location
{
    /// <summary>
    /// Интерфейс источника данных о частичных разрядах
    /// </summary>
    public interface IAutoLocationModuleDataSource
    {
        /// <summary>
        /// Возвращает данные о ЧР с указанного терминала
        /// </summary>
        /// <param name="deviceKey">UDP-ключ терминала</param>
        /// <returns></returns>
        List<Tuple<DateTime, PdChannelCollection<IComplexPulse>>> GetDeviceData(uint deviceKey);
    }
}
