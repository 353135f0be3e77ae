namespace JalvaRel.Server.Exchange
{

    /// <summary>
    /// This is the only value, and it is also the default 0.
    /// </summary>
    public enum WriteType
    {
        /// <summary>
        /// От другого устройства
        /// той же выпиской
        /// </summary>
        FromOtherDevice = 0
    }
}
