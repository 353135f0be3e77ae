using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml.Serialization;
using JalvaRel.Data;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// Settings of the PD expert's classification: the classifier, the mappings from its classes to
    /// defects, and further classifiers with their own mappings.
    /// </summary>
    public class PdExpertSettings
    {
        public ClassifierSettings ClassifierSettings { get; set; }
        public List<PatternTypeMapping> ClassifierMappings { get; set; } = new List<PatternTypeMapping>();
        public List<PdExpertSettings> AdditionalClassifiers { get; set; } = new List<PdExpertSettings>();

        /// <summary>
        /// The defects the rules diagnose (the .pdes rule set).
        /// </summary>
        public ObservableCollection<PdDefect> Defects { get; set; } = new ObservableCollection<PdDefect>();

        /// <summary>
        /// Culture name of the texts of the rule set (e.g. "en-US"); empty for the default.
        /// </summary>
        public string Culture { get; set; }

        public string Version { get; set; }

        /// <summary>
        /// Names of the phases on the device the settings are applied to (set by the caller, not stored).
        /// </summary>
        [XmlIgnore]
        public Dictionary<ChannelPhase, string> PhaseNames { get; } = new Dictionary<ChannelPhase, string>();

        /// <summary>
        /// Equipment the settings are applied to now (set by the caller, not stored).
        /// </summary>
        [XmlIgnore]
        public GeneralEquipmentType CurrentEquipmentType { get; set; }

        /// <summary>
        /// Channels whose phase is shifted by a third of the period (set by the caller, not stored).
        /// </summary>
        [XmlIgnore]
        public List<uint> TripeShiftChannels { get; } = new List<uint>();

        /// <summary>
        /// The settings as stored in data_store (XML bytes).
        /// </summary>
        public byte[] SaveBinary()
        {
            using (var stream = new MemoryStream())
            {
                new XmlSerializer(typeof(PdExpertSettings)).Serialize(stream, this);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Null for empty or unreadable data.
        /// </summary>
        public static PdExpertSettings LoadBinary(byte[] data)
        {
            if (data == null || data.Length == 0)
                return null;
            try
            {
                using (var stream = new MemoryStream(data))
                {
                    return (PdExpertSettings)new XmlSerializer(typeof(PdExpertSettings)).Deserialize(stream);
                }
            }
            catch (System.InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads a .pdes file (the settings as XML).
        /// </summary>
        public static PdExpertSettings FromFile(string path)
        {
            using (var stream = File.OpenRead(path))
                return (PdExpertSettings)new XmlSerializer(typeof(PdExpertSettings)).Deserialize(stream);
        }

        /// <summary>
        /// This entry and every additional one that has a classifier.
        /// </summary>
        public IEnumerable<PdExpertSettings> GetAllSettings()
        {
            if (ClassifierSettings != null)
                yield return this;
            if (AdditionalClassifiers == null)
                yield break;
            foreach (var s in AdditionalClassifiers)
                if (s?.ClassifierSettings != null)
                    yield return s;
        }
    }
}
