using System.Collections.Generic;

namespace JalvaRel.Data
{
    /// <summary>
    /// A reflectogram measured on a channel: the signals it recorded after its triggers (Items).
    /// </summary>
    public class Reflectogram
    {
        public List<RfmDataItem> Items { get; } = new List<RfmDataItem>();

        /// <summary>
        /// Sampling period of the reflectogram's signals.
        /// </summary>
        public double Dt { get; set; }

        /// <summary>
        /// Devices started together (one synchronous start) share this id; null when the device was started alone.
        /// </summary>
        public int? SyncGroupId { get; set; }

        /// <summary>
        /// The signals may be summed into groups (false when the device sent them already averaged).
        /// </summary>
        public bool CanAccumulate { get; set; } = true;

        /// <summary>
        /// This device started the synchronous start its group belongs to.
        /// </summary>
        public bool IsWaveformMaster { get; set; }

        /// <summary>
        /// The trigger windows the device recorded the signals in.
        /// </summary>
        public ReflectogramParameters Parameters { get; set; } = new ReflectogramParameters();
    }
}
