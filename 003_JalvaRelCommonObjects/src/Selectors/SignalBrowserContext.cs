using System;

namespace JalvaRel.CommonObjects.Selectors
{
    /// <summary>
    /// What a signal details browser is asked to show: a device and a moment.
    /// </summary>
    public class SignalBrowserContext
    {
        public long DeviceId { get; set; }

        public string DeviceType { get; set; }

        public DateTime Time { get; set; }
    }
}
