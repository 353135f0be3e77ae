/*
 * Connection parameters for one node: host and port, a speed value, MAC, connection type, name,
 * default interval and a level that is stored as the XML attribute lvl.
 */
using System.Xml.Serialization;

namespace DALNORIO.Data
{
    public class DALNORIOConnection
    {
        public string Host { get; set; } = "127.0.0.1";
        public int Port { get; set; } = 1024;
        public int Speed { get; set; } = 115200;
        public string Mac { get; set; }
        public DALNORIOConnectionType Type { get; set; }
        [XmlAttribute("lvl")]
        public byte Level { get; set; } = 0;
        public string Name { get; set; }
        public int DefaultInterval { get; set; } = 60;
    }
}
