using System;

namespace DALNORIO.Data.Wireless
{
    /// <summary>
    /// Adds no members to EventArgs; raising the event is the whole message.
    /// </summary>
    public class SensorInfoEventArgs : EventArgs
    {
    }
}
