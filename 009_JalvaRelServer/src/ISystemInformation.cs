namespace JalvaRel.Server
{
    /// <summary>
    /// Классы, реализующие данный интерфейс предназначены для получения системной информации
    /// </summary>
    public interface ISystemInformation
    {
        /// <summary>
        /// Получить системную информацию
        /// </summary>
        /// <returns></returns>
        SystemInformation GetSystemInformation();
    }
}
