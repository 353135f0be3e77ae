namespace JalvaRel.Server.ProcessManagement
{
    /// <summary>
    /// Обработчик ошибки при необработанном исключении в процессе жизненного цилка устройства
    /// </summary>
    public delegate void ProcessManagerErrorEventHandler(object state, ProcessManagerErrorEventArgs e);
}
