namespace JalvaRel.Server.DB
{
    /// <summary>
    /// Тип объекта при котором было сгенерировано сообщение
    /// </summary>
    public enum AlarmObject
    {
        DEVICE = 1,
        ITEM = 2,
        OBJECT = 3,
        /// <summary>
        /// Для сгенерированных значений по командам телеуправления
        /// </summary>
        LOG,

        // The names of the newer server: the kinds of sender, and the list each kind is kept in.
        Device = DEVICE,
        Item = ITEM,
        Sensor = ITEM,
        ExpertMachine = OBJECT,
        DiagnosticsEntry = OBJECT,
        ComplexSignal = LOG,
        MainAlarmList = ITEM,
        DeviceAlarmList = DEVICE,
        ObjectAlarmList = OBJECT,
        LogAlarmList = LOG,
    }
}
