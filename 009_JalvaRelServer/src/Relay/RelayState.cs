namespace JalvaRel.Server.Relay
{
    /// <summary>
    /// Состояние реле означает, что срабатывание реле произошло корректно
    /// 1) Открыто
    /// 2) Закрыто
    /// 
    /// -1 - обработка состояния не прошла или неполадки ДО
    /// </summary>
    public enum RelayState
    {
        /// <summary>
        /// Undefined is -1, so False = 0 and True = 1 implicitly, and the default value is False.
        /// </summary>
        Undefined = -1,
        False,
        True
    }
}
