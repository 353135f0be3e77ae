/*
 * Checks that a DeviceMeasurement with repacked blocks survives XML serialization. The large block
 * comes back archived and smaller, the small one stays unarchived, both read back in full through
 * GetData, tags keep their values, and the file name is built from the measurement time.
 */
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using JalvaRel.Data.CommonDataModel;
using Xunit;

namespace JalvaRel.Data.Tests
{
    public class DeviceMeasurementTests
    {
        [Fact]
        public void RepackedMeasurementReadsBackThroughXml()
        {
            // 5000 bytes cycling through 0..6 compress well, so Repack archives this block; the
            // 3-byte block is expected to stay raw.
            var big = Enumerable.Range(0, 5000).Select(i => (byte)(i % 7)).ToArray();
            var measurement = new DeviceMeasurement { DeviceType = "GIS-DM" };
            measurement.Blocks.Add(new DeviceMeasurement.Block { Type = 3, Data = big });
            measurement.Blocks.Add(new DeviceMeasurement.Block { Type = 4, Data = new byte[] { 1, 2, 3 } });
            measurement.Tags.Add(new MSTag { Tag = "#CLASS", Key = 1, Val = "1 - corona" });

            Assert.True(measurement.Repack());
            var serializer = new XmlSerializer(typeof(DeviceMeasurement));
            var writer = new StringWriter();
            serializer.Serialize(writer, measurement);
            var read = (DeviceMeasurement)serializer.Deserialize(new StringReader(writer.ToString()));

            Assert.Equal(new[] { true, false }, read.Blocks.Select(b => b.IsArchived));
            Assert.True(read.Blocks[0].Data.Length < big.Length);
            // GetData must undo the archiving, so the shorter stored Data expands back to all 5000
            // bytes.
            Assert.Equal(big, read.Blocks[0].GetData());
            Assert.Equal(new byte[] { 1, 2, 3 }, read.Blocks[1].GetData());
            Assert.Equal("1 - corona", read.Tags.Single().Val);
            // The file name is the time in ticks plus ".ms". Time is never set here, so the
            // read-back copy must keep whatever value the original had.
            Assert.Equal($"{measurement.Time.Ticks}.ms", read.GetFileName());
        }
    }
}
