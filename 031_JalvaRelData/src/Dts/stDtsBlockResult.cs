using System.IO;

namespace JalvaRel.Data.Dts
{
    /// <summary>
    /// The dataset block of a DTS channel: the temperature points, then the reflectogram points, each list as a
    /// count (32 bits) and (x, y) float pairs, little-endian.
    /// </summary>
    public static class stDtsBlockResult
    {
        public static byte[] Pack(DtsBlock block)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                foreach (var points in new[] { block.Temperature, block.Rfm })
                {
                    writer.Write(points.Count);
                    foreach (var point in points)
                    {
                        writer.Write(point.X);
                        writer.Write(point.Y);
                    }
                }
                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}
