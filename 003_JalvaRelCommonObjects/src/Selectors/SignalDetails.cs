using System;
using System.Collections.Generic;

namespace JalvaRel.CommonObjects.Selectors
{
    /// <summary>
    /// Moments of a device worth showing on a time line (e.g. save times of pulse data), under a title.
    /// </summary>
    public class SignalDetails
    {
        public long DeviceId { get; set; }

        public string Title { get; set; }

        public List<DateTime> Items { get; } = new List<DateTime>();
    }
}
