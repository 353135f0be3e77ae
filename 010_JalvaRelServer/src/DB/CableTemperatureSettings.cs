using System.IO;
using System.Xml.Serialization;
using CableTemperature;

namespace JalvaRel.Server.DB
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

        public double GammaCu { get; set; }

        public double R2 { get; set; }

        public double R4 { get; set; }

        public double Se_Cu { get; set; }

        public double Lymda_Gr { get; set; }

        /// <summary>
        /// Laying depth, m.
        /// </summary>
        public double L { get; set; }

        /// <summary>
        /// Ground temperature at the laying depth.
        /// </summary>
        public double T0 { get; set; }

        public CableConstruction Construction { get; set; }

        /// <summary>
        /// Rated current of the phase; null when not set (no permissible current then).
        /// </summary>
        public double? RatedCurrent { get; set; }

        /// <summary>
        /// Device whose signal gives the load current.
        /// </summary>
        public long DeviceKey { get; set; }

        /// <summary>
        /// Address of the load current signal on that device.
        /// </summary>
        public int CurrenrAddress { get; set; }

        /// <summary>
        /// Device and address of the shield current signal.
        /// </summary>
        public int DeviceKeyShield { get; set; }

        public int CurrenrAddressShield { get; set; }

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
