namespace JalvaRel.Server.DB
{
    /// <summary>
    /// 
    /// </summary>
    public enum GroupType : uint
    {
        /// <summary>
        /// Диагностическая группа - информация о внутреннем состоянии устройства
        /// </summary>
        Diagnostic = 1,

        /// <summary>
        /// Архивная группа - предоставление архивных данных с устройства
        /// </summary>
        Archive = 2,

        /// <summary>
        /// Группа текущих значений - контроль текущего состояния контролируемой системы
        /// </summary>
        Current = 3,

        /// <summary>
        /// Группа настройки устройства
        /// </summary>
        Setup = 4,

        /// <summary>
        /// Группа настроек мониторинга
        /// </summary>
        Monitoring=5,

        /// <summary>
        /// Группа текущих значений параметров мониторинга
        /// </summary>
        MonitoringCurrent = 6,

        Total = 7,

        Avg = 8,

        Function = 9,

        AllValues = 10,

        Conditions = 11,

        IndicationMonitoring = 12,

        计算变量 = 13
    }
}
