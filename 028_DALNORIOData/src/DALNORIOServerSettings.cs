/*
 * XML-serializable listener and bridge settings with defaults; the raw-logging and bridge options
 * are written as XML attributes under short names, while Host and Port serialize as elements.
 */
using System.Xml.Serialization;

namespace DALNORIO.Data
{
    public class DALNORIOServerSettings
    {
        public string Host { get; set; } = "0.0.0.0";
        public int Port { get; set; } = 2777;
        [XmlAttribute("rawLogging")]
        public bool RawDataLogging { get; set; } = false;
        [XmlAttribute("bridge")]
        public bool BridgeConnection { get; set; } = true;
        [XmlAttribute("bridgeAddress")]
        public string BridgeAddress { get; set; } = "127.0.0.1";
        [XmlAttribute("bridgePort")]
        public int BridgePort { get; set; } = 2770;
    }
}
