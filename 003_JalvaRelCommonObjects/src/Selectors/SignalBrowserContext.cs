using System;
using System.Collections.Generic;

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

        public string DeviceName { get; set; }

        /// <summary>
        /// The site object the device is shown under.
        /// </summary>
        public GeoObject SourceObject { get; set; }

        /// <summary>
        /// Channels to show; null for all.
        /// </summary>
        public uint[] Channels { get; set; }

        /// <summary>
        /// Show only Channels, even where the data has others enabled.
        /// </summary>
        public bool ForceChannelSelection { get; set; }

        /// <summary>
        /// Neighbouring devices whose PD can be shown beside this one.
        /// </summary>
        public List<SignalBrowserContext> Neighbours { get; } = new List<SignalBrowserContext>();

        /// <summary>
        /// Window size as a share of the screen; null for the default size.
        /// </summary>
        public double? WindowScale { get; set; }

        public bool IsMaximized { get; set; }
    }
}
