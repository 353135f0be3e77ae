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
    }
}
