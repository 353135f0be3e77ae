using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace JalvaRel.Data.CommonDataModel
{
    /// <summary>
    /// A phase-resolved matrix as a device transports it.
    /// </summary>
    public class TransportMatrix
    {
        /// <summary>
        /// Amplitudes, one row per mains period and one column per phase bin over 0..360.
        /// </summary>
        public float[,] Prps { get; set; }

        public TransportMatrixHeader Header { get; set; }

        private TransportMatrixPrpsAppendix _prpsAppendix;

        /// <summary>
        /// The pulse count appendix; null when the device sent none.
        /// </summary>
        public TransportMatrixPrpsAppendix GetPrpsAppendix()
        {
            return _prpsAppendix;
        }

        /// <summary>
        /// The matrix of a block that holds one channel (the first of ParseMultichannel); InvalidDataException when the
        /// block holds none.
        /// </summary>
        public static TransportMatrix Parse(byte[] data)
        {
            foreach (var matrix in ParseMultichannel(data))
                return matrix;
            throw new InvalidDataException("The block holds no matrix.");
        }

        /// <summary>
        /// The channels of a DALNORIO dataset, one after another: header (TransportMatrixHeader), P × M float
        /// amplitudes (period by period), then a flag byte; flag 1 is followed by the pulse count appendix (pulse
        /// count, periods: 32 bits each). Little-endian.
        /// </summary>
        public static IEnumerable<TransportMatrix> ParseMultichannel(byte[] data)
        {
            var result = new List<TransportMatrix>();
            if (data == null)
                return result;
            var headerSize = Marshal.SizeOf(typeof(TransportMatrixHeader));
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                while (reader.BaseStream.Length - reader.BaseStream.Position >= headerSize)
                {
                    var header = reader.ReadBytes(headerSize).Deserialize<TransportMatrixHeader>();
                    if (header.M < 0 || header.P < 0)
                        throw new InvalidDataException("Matrix of a negative size.");
                    var matrix = new TransportMatrix { Header = header, Prps = new float[header.P, header.M] };
                    for (int p = 0; p < header.P; p++)
                        for (int m = 0; m < header.M; m++)
                            matrix.Prps[p, m] = reader.ReadSingle();
                    if (reader.ReadByte() == 1)
                    {
                        matrix._prpsAppendix = new TransportMatrixPrpsAppendix();
                        matrix._prpsAppendix.Header.ActualPulseCount = reader.ReadInt32();
                        matrix._prpsAppendix.Header.MaxCycle = reader.ReadInt32();
                    }
                    result.Add(matrix);
                }
            }
            return result;
        }
    }
}
