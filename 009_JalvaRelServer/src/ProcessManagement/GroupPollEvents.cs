namespace JalvaRel.Server.ProcessManagement
{
    /// <summary>
    /// Делегат обработки события получения исходящих данных от драйвера микро сервера 
    /// </summary>
    /// <param name="sender">Объект вызвавший событие</param>
    /// <param name="e">Аргументы события</param>
    public delegate void GroupPollEventHandler<T>(object sender, GroupPollEventArgs<T> e);
}
