using System.IO;

namespace JalvaRel.Data.CDMv2
{
    /// <summary>
    /// A pulse block (dataset block type 1, 3 in older datasets, 4 for the TDMM4PD) of the CDM-family devices: the
    /// pulses of one channel. Little-endian, packed. Header (17 bytes): Channel (byte), Frequency (float, Hz the device
    /// was synchronised to), MeasureTime (uint, ms the channel was measured), Sensitivity (float, nC per V) and
    /// PulseCount (uint); then per pulse (10 bytes): Period (uint, mains periods since the measurement started), Phase
    /// (ushort, hundredths of a degree) and Amplitude (float, mV). The pulse forms, if the device kept them, are the
    /// dataset's source block (type 2, see PdWaveform), one form a pulse in the order of the pulse blocks.
    /// </summary>
    public class CdmPulseBlock
    {
        private const int HeaderSize = 17;
        private const int PulseSize = 10;

        public byte Channel { get; set; }
        public float Frequency { get; set; }
        public uint MeasureTime { get; set; }
        public float Sensitivity { get; set; }
        public uint[] Periods { get; set; }
        public ushort[] Phases { get; set; }
        public float[] Amplitudes { get; set; }

        /// <summary>
        /// A block whose size does not match its pulse count throws InvalidDataException.
        /// </summary>
        public static CdmPulseBlock Read(byte[] data)
        {
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                var block = new CdmPulseBlock
                {
                    Channel = reader.ReadByte(),
                    Frequency = reader.ReadSingle(),
                    MeasureTime = reader.ReadUInt32(),
                    Sensitivity = reader.ReadSingle()
                };
                var count = reader.ReadUInt32();
                if (count * (long)PulseSize != data.Length - HeaderSize)
                    throw new InvalidDataException("Not a CDM pulse block.");
                block.Periods = new uint[count];
                block.Phases = new ushort[count];
                block.Amplitudes = new float[count];
                for (int i = 0; i < count; i++)
                {
                    block.Periods[i] = reader.ReadUInt32();
                    block.Phases[i] = reader.ReadUInt16();
                    block.Amplitudes[i] = reader.ReadSingle();
                }
                return block;
            }
        }
    }
}
