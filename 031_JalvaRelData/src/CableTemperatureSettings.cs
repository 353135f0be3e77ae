using System.IO;
using System.Xml.Serialization;

namespace JalvaRel.Data
{
    /// <summary>
    /// Settings of a cable segment of a distributed temperature (DTS) line, kept as XML with the segment: the cable
    /// construction for the core temperature and permissible current models, where the load current is read, and the
    /// overrides of the DTS processing.
    /// </summary>
    public class CableTemperatureSettings
    {
        public double AlfaG { get; set; }

        public double Ccu { get; set; }

        public double Cpe { get; set; }

        public double F { get; set; }

        public double K_sg { get; set; }

        public double Lymda_pe { get; set; }

        public double Plcu { get; set; }

        public double Plpe { get; set; }

        public double R1 { get; set; }

        public double R3 { get; set; }

        public double Rg_k { get; set; }

        public double Sg_k { get; set; }

        /// <summary>
        /// Device whose signal gives the load current.
        /// </summary>
        public long DeviceKey { get; set; }

        /// <summary>
        /// Address of the load current signal on that device.
        /// </summary>
        public int CurrenrAddress { get; set; }

        /// <summary>
        /// Velocity of propagation in the fibre.
        /// </summary>
        public double Vop { get; set; }

        public double TOffset { get; set; }

        /// <summary>
        /// Averages of the DTS trace when above 0.
        /// </summary>
        public int OverrideAverages { get; set; }

        /// <summary>
        /// Distance resolution (m) when above 0; else the server's.
        /// </summary>
        public double OverrideDistanceResolution { get; set; }

        /// <summary>
        /// Distance (m) after which the trace is cut when above 0.
        /// </summary>
        public double ForceCut { get; set; }

        /// <summary>
        /// Null for empty or unreadable text.
        /// </summary>
        public static CableTemperatureSettings FromXml(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
            {
                return null;
            }
            try
            {
                using (var reader = new StringReader(xml))
                {
                    return (CableTemperatureSettings)new XmlSerializer(typeof(CableTemperatureSettings)).Deserialize(reader);
                }
            }
            catch (System.InvalidOperationException)
            {
                return null;
            }
        }
    }
}
