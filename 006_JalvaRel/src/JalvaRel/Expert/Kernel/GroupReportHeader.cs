using System.Linq;
using System.Xml.Serialization;

namespace Jalvarel.Expert.Kernel
{
    /// <summary>
    /// Expression keys of the header written above a subsystem group in the report: title, measure time,
    /// state lines and the texts for state locks.
    /// </summary>
    public sealed class GroupReportHeader
    {
        public string Title { get; set; }
        public string MeasureTime { get; set; }
        public string DeviceTitleExtension { get; set; }
        public string Ok { get; set; }
        public string Warning { get; set; }
        public string Alarm { get; set; }
        public string StateLock { get; set; }
        public string OkLock { get; set; }
        public string WarningLock { get; set; }
        public string AlarmLock { get; set; }
        public string LockRelease { get; set; }

        /// <summary>
        /// All the keys the header is written from are set.
        /// </summary>
        [XmlIgnore]
        public bool IsDefined => new[] { Title, MeasureTime, Ok, Warning, Alarm }.All(k => !string.IsNullOrEmpty(k));

        [XmlIgnore]
        public bool IsLockedStateDefined => new[] { StateLock, OkLock, WarningLock, AlarmLock, LockRelease }.All(k => !string.IsNullOrEmpty(k));
    }
}
