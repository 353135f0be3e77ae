/*
 * Holds the XML-serializable configuration tree. The root pairs server and equipment sections, and
 * the server section groups redirect, listener, dataset, DHCP and UDP discovery settings. Every
 * section property starts as a new instance, so a freshly built tree has no null branches.
 * Measurement settings carry their own default check and convert to bytes and back through the
 * shared configuration tools; a failed parse comes back as null rather than as an exception.
 */
using System.Xml.Serialization;

namespace DALNORIO.Data
{
    public class DALNORIOConfiguration
    {
        public DALNORIOConfiguration()
        {
        }

        public DALNORIOServerConfiguration Server { get; set; } = new DALNORIOServerConfiguration();
        public DALNORIOEquipmentConfiguration Equipment { get; set; } = new DALNORIOEquipmentConfiguration();
    }

    public class DALNORIOServerConfiguration
    {
        public DALNORIOServerConfiguration()
        {
        }

        public DALNORIORedirectSettings Redirect { get; set; } = new DALNORIORedirectSettings();

        public DALNORIOServerSettings Server { get; set; } = new DALNORIOServerSettings();

        public DALNORIODatasetSettings Dataset { get; set; } = new DALNORIODatasetSettings();

        public DALNORIODhcpSettings Dhcp { get; set; } = new DALNORIODhcpSettings();

        public DALNORIOUdpDiscover Discover { get; set; } = new DALNORIOUdpDiscover();
    }

    public class DALNORIOMeasurementSettings
    {
        public DALNORIOMeasurementSettings()
        {
        }

        public bool IsWaveformEnabled { get; set; } = false;

        public double WaveformAmpThreshold { get; set; } = 0.05;

        public int WaveformSize { get; set; } = 1024;

        public double MinWaveformIntervalMin { get; set; } = 15;

        public double TriggerOffsetNS { get; set; } = 0.0;

        public bool DetectPattern { get; set; } = true;

        public bool AllowMaster { get; set; } = false;

        public double AllowMasterIntervalMin { get; set; } = 15;

        /// <summary>
        /// True only when all eight settings equal those of the shared Default instance, using
        /// exact equality for the doubles as well; XmlIgnore keeps this computed value out of the
        /// serialized form.
        /// </summary>
        [XmlIgnore]
        public bool IsDefault
        {
            get
            {
                return (
                        Default.IsWaveformEnabled == IsWaveformEnabled &&
                        Default.WaveformAmpThreshold == WaveformAmpThreshold &&
                        Default.WaveformSize == WaveformSize &&
                        Default.DetectPattern == DetectPattern &&
                        Default.MinWaveformIntervalMin == MinWaveformIntervalMin &&
                        Default.TriggerOffsetNS == TriggerOffsetNS &&
                        Default.AllowMaster == AllowMaster &&
                        Default.AllowMasterIntervalMin == AllowMasterIntervalMin
                        );
            }
        }

        /// <summary>
        /// Created once with the constructor defaults and shared by every IsDefault check.
        /// </summary>
        public static DALNORIOMeasurementSettings Default { get; } = new DALNORIOMeasurementSettings();

        public byte[] AsByteArray()
        {
            return DALNORIOServerConfigurationTools.AsByteArrayUTF8<DALNORIOMeasurementSettings>(this);
        }

        /// <summary>
        /// Returns null both for null input and when deserialization throws, so callers cannot tell
        /// these two cases apart.
        /// </summary>
        public static DALNORIOMeasurementSettings Parse(byte[] data)
        {
            if (data == null) { return null; }
            try
            {
                return DALNORIOServerConfigurationTools.ParseAs<DALNORIOMeasurementSettings>(data);
            }
            catch
            {
                return null;
            }
        }
    }

}
