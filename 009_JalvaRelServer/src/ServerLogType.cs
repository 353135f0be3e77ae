/*
 * Categories of server log entries, numbered 0 to 9; the complex signal processor writes under
 * Functions.
 */
namespace JalvaRel.Server
{
    /// <summary>
    /// Тип записи журнала сервера
    /// </summary>
    public enum ServerLogType
    {
        DataRead = 0,
        Commands = 1,
        DataWrite = 2,
        Functions = 3,
        Other = 4,
        Time = 5,
        Diagnostic = 6,
        DeviceReadLock = 7,
        DTS = 8,
        DataDecimation = 9
    }
}
