namespace JalvaRel.Server.FiberSync
{
    /// <summary>
    /// Значения, записываемые в поле ведущего/ведомого
    /// </summary>
    enum FiberDeviceStatus
    {
        /// <summary>
        /// Master is 0, so an unassigned status reads as Master.
        /// </summary>
        Master,
        Slave,
        Faulted,
        NotSupported
    }
}
