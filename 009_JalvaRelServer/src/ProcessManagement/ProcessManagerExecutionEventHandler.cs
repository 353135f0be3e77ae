namespace JalvaRel.Server.ProcessManagement
{
    /// <summary>
    /// Делегат обработки события получения исходящих данных от драйвера микро сервера 
    /// </summary>
    /// <typeparam name="T">Тип устройства в составе которого осуществляется интерактивный доступ к данным </typeparam>
    /// <param name="sender">Объект вызвавший событие</param>
    /// <param name="e">Аргументы события</param>
    public delegate void ProcessManagerExecutionEventHandler<T>(object sender, ProcessManagerExecutionEventArgs<T> e);
}
