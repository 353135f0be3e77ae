using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace JalvaRel.Data.RFM
{
    /// <summary>
    /// A channel's base reflectogram, the trace later ones are compared with: the line length (m), the propagation
    /// factor, the averaged pulse. The calibration keeps it as XML in a block of the measurement it was taken in, and
    /// the times of such measurements in the folder's BASERFM attribute.
    /// </summary>
    public class BaseRfmData
    {
        public int Channel { get; set; }

        public double Length { get; set; }

        public double VOP { get; set; }

        public double[] Signal { get; set; }

        /// <summary>
        /// The XML of the trace, UTF-8.
        /// </summary>
        public byte[] ToByteArray()
        {
            using (var stream = new MemoryStream())
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                new XmlSerializer(typeof(BaseRfmData)).Serialize(writer, this);
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// The measurement times of a BASERFM attribute (ticks separated by ';'); none for an empty one.
        /// </summary>
        public static IEnumerable<DateTime> ConvertToTime(string value)
        {
            return (value ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => new DateTime(long.Parse(t, CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// The BASERFM attribute of measurement times.
        /// </summary>
        public static string ConvertToString(IEnumerable<DateTime> times)
        {
            return string.Join(";", times.Select(t => t.Ticks.ToString(CultureInfo.InvariantCulture)));
        }
    }
}
