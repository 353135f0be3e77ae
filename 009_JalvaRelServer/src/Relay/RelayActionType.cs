namespace JalvaRel.Server.Relay
{
    /// <summary>
    /// В соответствии с каким условием работает ключ
    /// </summary>
    public enum RelayActionType
    {
        /// <summary>
        /// Переход параметра ДО
        /// </summary>
        ValueIn,

        /// <summary>
        /// Включение с подтверждением состояния
        /// </summary>
        StateIn,

        /// <summary>
        /// Включение с обязательным появлением условия отключения в течение времени
        /// </summary>
        StateInConfirm,

        /// <summary>
        /// Включение с подтверждением состояния. При пропадании состояния ключ не отключается
        /// </summary>
        StateInConfirmOnly
    }
}
