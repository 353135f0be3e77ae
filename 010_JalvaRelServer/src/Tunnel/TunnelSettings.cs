using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace JalvaRel.Server.Tunnel
{
    /// <summary>
    /// Where and how clients reach devices through the server's tunnel (data_store key
    /// TULNNELSETTINGS, XML): the tunnel host and port, the encryption and its password, the high half
    /// of the tunnel address, the conditions on the database server name under which the tunnel is
    /// used, and routing rules by client subnet.
    /// </summary>
    public class TunnelSettings
    {
        /// <summary>
        /// The settings in use by this client (loaded once).
        /// </summary>
        [XmlIgnore]
        public static TunnelSettings Current { get; set; }

        public string Host { get; set; }

        public int Port { get; set; }

        public TunnelEncryption Encryption { get; set; }

        public string Password { get; set; }

        public uint AddressAdditional { get; set; }

        public List<TunnelSettingsCondition> Conditions { get; set; } = new List<TunnelSettingsCondition>();

        public List<TunnelRoutingRule> RoutingRules { get; set; } = new List<TunnelRoutingRule>();

        /// <summary>
        /// The host of the first routing rule for a subnet of this machine, else Host.
        /// </summary>
        [XmlIgnore]
        public string ActualHost => TunnelRoutingTools.Route(RoutingRules ?? new List<TunnelRoutingRule>()) ?? Host;

        /// <summary>
        /// True when a condition holds for the database server name (Equals: the name is the
        /// condition's host, NotEquals: it is not, case ignored).
        /// </summary>
        public bool TunnelNeeded(string server)
        {
            return (Conditions ?? new List<TunnelSettingsCondition>()).Any(c =>
                string.Equals(server, c.Host, StringComparison.OrdinalIgnoreCase) == (c.Condition == TunnelCondition.Equals));
        }

        /// <summary>
        /// No file gives a tunnel default: without stored settings no condition holds, so devices
        /// are reached directly.
        /// </summary>
        public static TunnelSettings Default()
        {
            return new TunnelSettings { Encryption = TunnelEncryption.None, Password = string.Empty };
        }

        /// <summary>
        /// With silent, unreadable data gives null instead of an exception.
        /// </summary>
        public static TunnelSettings LoadBinary(byte[] data, bool silent)
        {
            try
            {
                using (var stream = new MemoryStream(data))
                    return (TunnelSettings)new XmlSerializer(typeof(TunnelSettings)).Deserialize(stream);
            }
            catch (InvalidOperationException) when (silent)
            {
                return null;
            }
        }
    }
}
