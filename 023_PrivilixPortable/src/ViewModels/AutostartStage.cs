namespace Privilix.Portable.ViewModels
{
    /// <summary>
    /// Стадия включени/выключения устройства.
    /// </summary>
    public enum AutostartStage
    {
        /// <summary>
        /// Waiting is the default value (0), before the device is started.
        /// </summary>
        Waiting,
        Started,
        Stopped
    }
}
