/*
 * Holds one device's decimation record as the XML attributes id, un, type and time, with time
 * defaulting to a fixed early date until set.
 */
using JalvaRel.Data;
using System;
using System.Xml.Serialization;

namespace JalvaRel.Server.Decimation
{
    public class DeviceDecimationInfo
    {
        [XmlAttribute("id")]
        public long Id { get; set; }

        [XmlAttribute("un")]
        public long UN { get; set; }

        [XmlAttribute("type")]
        public string DeviceType { get; set; }

        [XmlAttribute("time")]
        public DateTime MaxTime { get; set; } = new DateTime(2001, 1, 1);
    }
}
