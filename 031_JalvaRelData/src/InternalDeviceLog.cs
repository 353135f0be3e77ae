using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace JalvaRel.Data
{
    /// <summary>
    /// The internal event log of a device as kept in dat_device_log (XML bytes): the device's type, firmware version
    /// and serial, and its entries by id.
    /// </summary>
    public class InternalDeviceLog
    {
        /// <summary>
        /// Row id in dat_device_log; below 0 for a log not stored yet.
        /// </summary>
        [XmlIgnore]
        public long Id { get; set; } = -1;

        public string Type { get; set; }

        public string Version { get; set; }

        public string Serial { get; set; }

        public List<DeviceLogEntry> Entries { get; set; } = new List<DeviceLogEntry>();

        /// <summary>
        /// True for a log that was not found (nothing stored).
        /// </summary>
        [XmlIgnore]
        public bool IsNull => Id < 0 && Entries.Count == 0;

        /// <summary>
        /// Takes the newer read into this log: the device's identity, new entries (by id) and changed ones. True
        /// when anything changed.
        /// </summary>
        public bool Append(InternalDeviceLog log)
        {
            var changed = false;
            if (log.Type != Type || log.Version != Version || log.Serial != Serial)
            {
                Type = log.Type;
                Version = log.Version;
                Serial = log.Serial;
                changed = true;
            }
            foreach (var entry in log.Entries)
            {
                var old = Entries.FirstOrDefault(e => e.Id == entry.Id);
                if (old == null)
                {
                    Entries.Add(entry);
                    changed = true;
                }
                else if (old.Time != entry.Time || old.LastTime != entry.LastTime || old.Repeat != entry.Repeat || old.Code != entry.Code)
                {
                    Entries[Entries.IndexOf(old)] = entry;
                    changed = true;
                }
            }
            return changed;
        }

        public byte[] ToByteArray()
        {
            using (var stream = new MemoryStream())
            {
                new XmlSerializer(typeof(InternalDeviceLog)).Serialize(stream, this);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// An empty log for null or unreadable data.
        /// </summary>
        public static InternalDeviceLog FromByteArray(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return new InternalDeviceLog();
            }
            try
            {
                using (var reader = new StringReader(Encoding.UTF8.GetString(data)))
                {
                    return (InternalDeviceLog)new XmlSerializer(typeof(InternalDeviceLog)).Deserialize(reader) ?? new InternalDeviceLog();
                }
            }
            catch (System.InvalidOperationException)
            {
                return new InternalDeviceLog();
            }
        }
    }
}
