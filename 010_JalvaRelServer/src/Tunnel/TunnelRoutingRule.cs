using System.Net;
using System.Xml.Serialization;

namespace JalvaRel.Server.Tunnel
{
    /// <summary>
    /// Clients in the subnet SubnetAddress (network address of one of their adapters) reach the tunnel
    /// at Server instead of the default host.
    /// </summary>
    public class TunnelRoutingRule
    {
        /// <summary>
        /// The subnet as text, e.g. "192.168.1.0" (the stored form).
        /// </summary>
        public string Subnet { get; set; }

        public string Server { get; set; }

        [XmlIgnore]
        public IPAddress SubnetAddress => IPAddress.TryParse(Subnet, out var address) ? address : IPAddress.None;
    }
}
