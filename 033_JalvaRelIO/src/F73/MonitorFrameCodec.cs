using System;
using System.IO;
using JalvaRel.Data;
using JalvaRel.Data.IXVANOR;

namespace JalvaRel.IO.F73
{
    /// <summary>
    /// The binary layouts of live data (no file of the maker gives them; this is the one the readers, the recorder and
    /// the stand-in device use). All numbers are high byte first; floats are IEEE 754 single.
    /// <para>Live frame: time (Unix seconds, UTC, 32 bit), milliseconds (16), mains frequency Hz (float), phase shift
    /// degrees (float), temperature °C (float, NaN: none), humidity % (float, NaN: none), divider (16), part (16),
    /// channel count (16); then per channel: number (16), flags (16: 1 enabled, 2 ready, 4 UHF), measurement type (16,
    /// JalvaRel.Data.MeasurementType), periods (16), sensitivity nC/V (float), rated voltage kV (float), PDI (float),
    /// UHF scale base dBm (float), pulse count (16), then per pulse: amplitude V or dBm (float), phase (16, 0.01°),
    /// period index (16).</para>
    /// <para>TDR read: sample period ns (float), pulse count (16); per pulse: trigger group (16), sample count (16),
    /// samples V (float each).</para>
    /// </summary>
    public static class MonitorFrameCodec
    {
        public static MonitorDataDescriptor DecodeFrame(byte[] data)
        {
            var r = new Reader(data);
            var time = DateTimeOffset.FromUnixTimeSeconds(r.UInt32()).AddMilliseconds(r.UInt16()).LocalDateTime;
            var frame = new MonitorDataDescriptor
            {
                Time = time,
                Freq = r.Float(),
                PhShift = r.Float(),
                Temperature = r.Float(),
                Humidity = r.Float(),
                Divider = r.UInt16(),
                NumOfPart = r.UInt16()
            };
            int channels = r.UInt16();
            for (int c = 0; c < channels; c++)
            {
                var channel = new MonitorData(frame) { Channel = (uint)r.UInt16(), Timestamp = time };
                int flags = r.UInt16();
                channel.IsEnabled = (flags & 1) != 0;
                channel.IsReady = (flags & 2) != 0;
                channel.IsUHF = (flags & 4) != 0;
                channel.MeasurementType = (MeasurementType)r.UInt16();
                channel.SinCount = r.UInt16();
                channel.Sens = r.Float();
                channel.RatedVoltage = r.Float();
                channel.PDI = r.Float();
                channel.ScaleBase = r.Float();
                int pulses = r.UInt16();
                for (int p = 0; p < pulses; p++)
                {
                    channel.Pulses.Add(new BriefPulse(channel) { ActualAmplitude = r.Float(), Phase = r.UInt16() / 100.0, SinCount = r.UInt16() });
                }
                channel.FilteredPulseCount = pulses;
                frame.Data.Add(channel);
            }
            return frame;
        }

        public static byte[] EncodeFrame(MonitorDataDescriptor frame)
        {
            using (var stream = new MemoryStream())
            {
                var w = new Writer(stream);
                var time = new DateTimeOffset(frame.Time);
                w.UInt32((uint)time.ToUnixTimeSeconds());
                w.UInt16((ushort)time.Millisecond);
                w.Float(frame.Freq);
                w.Float(frame.PhShift);
                w.Float(frame.Temperature);
                w.Float(frame.Humidity);
                w.UInt16(frame.Divider);
                w.UInt16(frame.NumOfPart);
                w.UInt16(frame.Data.Count);
                foreach (var channel in frame.Data)
                {
                    w.UInt16((int)channel.Channel);
                    w.UInt16((channel.IsEnabled ? 1 : 0) | (channel.IsReady ? 2 : 0) | (channel.IsUHF ? 4 : 0));
                    w.UInt16((int)channel.MeasurementType);
                    w.UInt16(channel.SinCount);
                    w.Float(channel.Sens);
                    w.Float(channel.RatedVoltage);
                    w.Float(channel.PDI);
                    w.Float(channel.ScaleBase);
                    w.UInt16(channel.Pulses.Count);
                    foreach (var pulse in channel.Pulses)
                    {
                        w.Float(pulse.ActualAmplitude);
                        w.UInt16((int)Math.Round(pulse.Phase * 100));
                        w.UInt16(pulse.SinCount);
                    }
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// A TDR read; upsample above 1 puts upsample - 1 linearly interpolated samples between two read ones (and
        /// divides Dt by it).
        /// </summary>
        public static OnlineTDRCollection DecodeTdr(byte[] data, int upsample)
        {
            var r = new Reader(data);
            upsample = Math.Max(1, upsample);
            var tdr = new OnlineTDRCollection { Dt = r.Float() / upsample };
            int count = r.UInt16();
            for (int i = 0; i < count; i++)
            {
                var pulse = new OnlineTDR(tdr) { Id = r.UInt16() };
                var samples = new double[r.UInt16()];
                for (int s = 0; s < samples.Length; s++)
                    samples[s] = r.Float();
                pulse.TDR = Upsample(samples, upsample);
                tdr.Items.Add(pulse);
            }
            return tdr;
        }

        private static double[] Upsample(double[] samples, int factor)
        {
            if (factor == 1 || samples.Length < 2)
                return samples;
            var result = new double[(samples.Length - 1) * factor + 1];
            for (int i = 0; i < result.Length; i++)
            {
                int s = i / factor;
                double f = (double)(i % factor) / factor;
                result[i] = f == 0 ? samples[s] : samples[s] + (samples[s + 1] - samples[s]) * f;
            }
            return result;
        }

        internal class Reader
        {
            private readonly byte[] _data;
            private int _position;

            public Reader(byte[] data)
            {
                _data = data;
            }

            public int UInt16()
            {
                Need(2);
                var value = (_data[_position] << 8) | _data[_position + 1];
                _position += 2;
                return value;
            }

            public uint UInt32()
            {
                return ((uint)UInt16() << 16) | (uint)UInt16();
            }

            public long Int64()
            {
                return ((long)UInt32() << 32) | UInt32();
            }

            public float Float()
            {
                var bits = BitConverter.GetBytes(UInt32());
                return BitConverter.ToSingle(bits, 0);
            }

            private void Need(int count)
            {
                if (_position + count > _data.Length)
                    throw new InvalidDataException($"Live data of {_data.Length} bytes ends at {_position}, {count} more needed.");
            }
        }

        internal class Writer
        {
            private readonly Stream _stream;

            public Writer(Stream stream)
            {
                _stream = stream;
            }

            public void UInt16(int value)
            {
                _stream.WriteByte((byte)(value >> 8));
                _stream.WriteByte((byte)value);
            }

            public void UInt32(uint value)
            {
                UInt16((int)(value >> 16));
                UInt16((int)(value & 0xFFFF));
            }

            public void Int64(long value)
            {
                UInt32((uint)(value >> 32));
                UInt32((uint)value);
            }

            public void Float(double value)
            {
                UInt32(BitConverter.ToUInt32(BitConverter.GetBytes((float)value), 0));
            }
        }
    }
}
