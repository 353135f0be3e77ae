using System.IO;

namespace JalvaRel.Data.IXVANOR
{
    /// <summary>
    /// The pulse block (dataset block type 1) of the IXVANOR-class devices: the pulses of one channel with their forms.
    /// Little-endian, packed. Header (25 bytes): Format (byte: 0 as the device writes it, pulse by pulse; 1 repacked
    /// column by column, see GisDmPulseConverter), Channel (byte), Source (byte: 0 HF, amplitudes in mV; 1 UHF, dBm),
    /// Frequency (float, Hz the device was synchronised to), MeasureTime (uint, ms the channel was measured),
    /// Sensitivity (float, nC per V), SampleStep (float, ns between the samples of a form), FormLength (ushort, samples
    /// of each form) and PulseCount (uint).
    /// Format 0, pulse by pulse: Period (uint, mains periods since the measurement started), Delay (uint, ns from the
    /// start of that period), Amplitude (float) and its form (FormLength floats).
    /// Format 1: all Periods, each less the one before it (the first less 0), then all Delays, all Amplitudes and the
    /// forms one after another.
    /// A pulse arrives Period / Frequency + Delay after the start of the measurement, at the phase Delay × Frequency × 360°.
    /// </summary>
    public class GisDmPulseBlock
    {
        public const byte DeviceFormat = 0;
        public const byte ColumnFormat = 1;
        private const int HeaderSize = 25;

        public byte Channel { get; set; }
        public byte Source { get; set; }
        public float Frequency { get; set; }
        public uint MeasureTime { get; set; }
        public float Sensitivity { get; set; }
        public float SampleStep { get; set; }
        public ushort FormLength { get; set; }
        public uint[] Periods { get; set; }
        public uint[] Delays { get; set; }
        public float[] Amplitudes { get; set; }
        public float[][] Forms { get; set; }

        /// <summary>
        /// Reads a block of either format; a block whose size does not match its header throws InvalidDataException.
        /// </summary>
        public static GisDmPulseBlock Read(byte[] data)
        {
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                var format = reader.ReadByte();
                var block = new GisDmPulseBlock
                {
                    Channel = reader.ReadByte(),
                    Source = reader.ReadByte(),
                    Frequency = reader.ReadSingle(),
                    MeasureTime = reader.ReadUInt32(),
                    Sensitivity = reader.ReadSingle(),
                    SampleStep = reader.ReadSingle(),
                    FormLength = reader.ReadUInt16()
                };
                var count = reader.ReadUInt32();
                if (format > ColumnFormat || count * (12L + 4L * block.FormLength) != data.Length - HeaderSize)
                    throw new InvalidDataException("Not a GIS-DM pulse block.");
                block.Periods = new uint[count];
                block.Delays = new uint[count];
                block.Amplitudes = new float[count];
                block.Forms = new float[count][];
                if (format == DeviceFormat)
                {
                    for (int i = 0; i < count; i++)
                    {
                        block.Periods[i] = reader.ReadUInt32();
                        block.Delays[i] = reader.ReadUInt32();
                        block.Amplitudes[i] = reader.ReadSingle();
                        block.Forms[i] = ReadForm(reader, block.FormLength);
                    }
                    return block;
                }
                uint period = 0;
                for (int i = 0; i < count; i++)
                    block.Periods[i] = period += reader.ReadUInt32();
                for (int i = 0; i < count; i++)
                    block.Delays[i] = reader.ReadUInt32();
                for (int i = 0; i < count; i++)
                    block.Amplitudes[i] = reader.ReadSingle();
                for (int i = 0; i < count; i++)
                    block.Forms[i] = ReadForm(reader, block.FormLength);
                return block;
            }
        }

        private static float[] ReadForm(BinaryReader reader, int length)
        {
            var form = new float[length];
            for (int i = 0; i < length; i++)
                form[i] = reader.ReadSingle();
            return form;
        }

        /// <summary>
        /// The block in the column format (1).
        /// </summary>
        public byte[] ToColumns()
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(ColumnFormat);
                writer.Write(Channel);
                writer.Write(Source);
                writer.Write(Frequency);
                writer.Write(MeasureTime);
                writer.Write(Sensitivity);
                writer.Write(SampleStep);
                writer.Write(FormLength);
                writer.Write((uint)Periods.Length);
                uint previous = 0;
                foreach (var period in Periods)
                {
                    writer.Write(period - previous);
                    previous = period;
                }
                foreach (var delay in Delays)
                    writer.Write(delay);
                foreach (var amplitude in Amplitudes)
                    writer.Write(amplitude);
                foreach (var form in Forms)
                    foreach (var sample in form)
                        writer.Write(sample);
                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}
