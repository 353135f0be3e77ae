using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Linq;

namespace JalvaRel.Data.Processing
{
    /// <summary>
    /// The sensors of a 3-D time-of-arrival location (kept as XML with the measurements): their positions in an
    /// object of LX x LY x LZ metres, the speed the pulses travel at and, for a machine, its stator (outer diameter
    /// DO, inner DI, width SW; sources farther than DeltaZ beyond the sensors along Z are outside it).
    /// </summary>
    public class PDSensorPack
    {
        /// <summary>
        /// A sensor: the channel it is on, its position and whether it takes part in the location.
        /// </summary>
        public class Position
        {
            /// <summary>
            /// Word a sensor is named with ("Channel"); set once by the viewer for all positions.
            /// </summary>
            public static string ChannelString { get; set; } = "Channel";

            public int Channel { get; set; }

            public double X { get; set; }

            public double Y { get; set; }

            public double Z { get; set; }

            public bool IsChecked { get; set; } = true;

            public override string ToString() => $"{ChannelString} {Channel + 1}";
        }

        public List<Position> Sensors { get; set; } = new List<Position>();

        public double LX { get; set; } = 1;

        public double LY { get; set; } = 1;

        public double LZ { get; set; } = 1;

        /// <summary>
        /// Propagation speed of the pulses, m/ns (about 2/3 of light in the insulation by default).
        /// </summary>
        public double Speed { get; set; } = 0.2;

        public bool IsMotor { get; set; }

        public double DI { get; set; }

        public double DO { get; set; }

        public double SW { get; set; }

        public double DeltaZ { get; set; }

        /// <summary>
        /// The pack from its XML (ToXml); null for empty or unreadable text.
        /// </summary>
        public static PDSensorPack FromXml(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
                return null;
            try
            {
                using (var reader = new StringReader(xml))
                    return (PDSensorPack)new XmlSerializer(typeof(PDSensorPack)).Deserialize(reader);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        public string ToXml()
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(PDSensorPack)).Serialize(writer, this);
                return writer.ToString();
            }
        }

        /// <summary>
        /// The space the cube view draws: the checked sensors by channel and the object size.
        /// </summary>
        public LocationData ToLocationData()
        {
            var result = new LocationData { LX = LX, LY = LY, LZ = LZ };
            foreach (var s in Sensors.Where(s => s.IsChecked))
                result.Sensors[s.Channel] = new SensorPoint(s.X, s.Y, s.Z);
            return result;
        }
    }
}
