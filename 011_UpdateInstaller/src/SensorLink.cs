/*
 * Describes for XmlSerializer an id_sensor root holding an items list of item elements, each with
 * id and name attributes and trend and prps child elements.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace UpdateInstaller
{
    [XmlRoot("id_sensor")]
    public class SensorLinkList
    {
        [XmlArray("items")]
        public List<SensorLink> Items { get; set; } = new List<SensorLink>();
    }

    [XmlType("item")]
    public class SensorLink
    {
        [XmlAttribute("id")]
        public string Id { get; set; }
        [XmlAttribute("name")]
        public string Name { get; set; }
        [XmlElement("trend")]
        public string Trend { get; set; } // Тренд
        [XmlElement("prps")]
        public string Prps { get; set; }
    }
}
