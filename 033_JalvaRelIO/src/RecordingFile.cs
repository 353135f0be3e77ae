using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using JalvaRel.Data.IXVANOR;
using JalvaRel.IO.F73;

namespace JalvaRel.IO
{
    /// <summary>
    /// A recording of live frames (.msrt), the layout this library gives it: "MSRT", version (16 bit), start time
    /// (ticks, 64 bit), then per frame its length (32 bit) and the frame (MonitorFrameCodec). Once converted it ends in
    /// the index, per frame its time (ticks) and file offset (64 bit each), then the footer (the recording's PRPD matrix
    /// block in the GIS-DM layout, see GisDmSignalHandler), the footer's length and the frame count (32 bit each) and
    /// "MSRI". Numbers high byte first.
    /// </summary>
    public class RecordingFile
    {
        public const int HeaderSize = 14;
        private const int TailSize = 12;
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("MSRT"), IndexMagic = Encoding.ASCII.GetBytes("MSRI");
        private readonly FileStream _stream;

        public RecordingFile(FileStream stream)
        {
            _stream = stream;
        }

        internal static void WriteHeader(Stream stream, DateTime start)
        {
            var w = new MonitorFrameCodec.Writer(stream);
            stream.Write(Magic, 0, Magic.Length);
            w.UInt16(1);
            w.Int64(start.Ticks);
        }

        /// <summary>
        /// The start time in the header; throws for a file that is no recording.
        /// </summary>
        public DateTime ReadStart()
        {
            var header = ReadAt(0, HeaderSize);
            if (Encoding.ASCII.GetString(header, 0, 4) != "MSRT")
                throw new InvalidDataException($"{_stream.Name} is no live data recording.");
            var r = new MonitorFrameCodec.Reader(header.Skip(6).ToArray());
            return new DateTime(r.Int64());
        }

        public bool IsConverted => Tail() != null;

        /// <summary>
        /// The footer of a converted recording; null before Convert.
        /// </summary>
        public byte[] ReadFooter()
        {
            var tail = Tail();
            return tail == null ? null : ReadAt(tail.Item1 - tail.Item2, tail.Item2);
        }

        /// <summary>
        /// Time and offset of every frame: from the index once converted, else read from the frames.
        /// </summary>
        public List<Tuple<DateTime, long>> ReadIndex()
        {
            var tail = Tail();
            if (tail == null)
                return Scan().Select(f => Tuple.Create(f.Item3.Time, f.Item1)).ToList();
            var index = new MonitorFrameCodec.Reader(ReadAt(IndexStart(tail), 16 * tail.Item3));
            return Enumerable.Range(0, tail.Item3)
                .Select(i => Tuple.Create(new DateTime(index.Int64()), index.Int64()))
                .ToList();
        }

        public MonitorDataDescriptor ReadFrame(long offset)
        {
            var length = new MonitorFrameCodec.Reader(ReadAt(offset, 4)).UInt32();
            return MonitorFrameCodec.DecodeFrame(ReadAt(offset + 4, (int)length));
        }

        /// <summary>
        /// The whole frames from the header on: their offset, their end and the frame; a frame cut short is left out.
        /// </summary>
        internal IEnumerable<Tuple<long, long, MonitorDataDescriptor>> Scan()
        {
            var tail = Tail();
            var end = tail == null ? _stream.Length : IndexStart(tail);
            long offset = HeaderSize;
            while (offset + 4 <= end)
            {
                var length = new MonitorFrameCodec.Reader(ReadAt(offset, 4)).UInt32();
                if (offset + 4 + length > end)
                    yield break;
                yield return Tuple.Create(offset, offset + 4 + length, MonitorFrameCodec.DecodeFrame(ReadAt(offset + 4, (int)length)));
                offset += 4 + length;
            }
        }

        /// <summary>
        /// Cuts off the frame cut short and any earlier index, then writes the index and footer.
        /// </summary>
        internal void WriteIndex(long framesEnd, IList<Tuple<DateTime, long>> index, byte[] footer)
        {
            lock (_stream)
            {
                _stream.SetLength(framesEnd);
                _stream.Seek(framesEnd, SeekOrigin.Begin);
                var w = new MonitorFrameCodec.Writer(_stream);
                foreach (var entry in index)
                {
                    w.Int64(entry.Item1.Ticks);
                    w.Int64(entry.Item2);
                }
                _stream.Write(footer, 0, footer.Length);
                w.UInt32((uint)footer.Length);
                w.UInt32((uint)index.Count);
                _stream.Write(IndexMagic, 0, IndexMagic.Length);
                _stream.Flush();
            }
        }

        /// <summary>
        /// Where the index of a converted recording starts, by its Tail.
        /// </summary>
        private static long IndexStart(Tuple<long, int, int> tail)
        {
            return tail.Item1 - tail.Item2 - 16L * tail.Item3;
        }

        /// <summary>
        /// End of the footer, its length and the frame count of a converted recording; null before Convert.
        /// </summary>
        private Tuple<long, int, int> Tail()
        {
            if (_stream.Length < HeaderSize + TailSize)
                return null;
            var tail = ReadAt(_stream.Length - TailSize, TailSize);
            if (Encoding.ASCII.GetString(tail, 8, 4) != "MSRI")
                return null;
            var r = new MonitorFrameCodec.Reader(tail);
            return Tuple.Create(_stream.Length - TailSize, (int)r.UInt32(), (int)r.UInt32());
        }

        private byte[] ReadAt(long offset, int count)
        {
            lock (_stream)
            {
                var bytes = new byte[count];
                _stream.Seek(offset, SeekOrigin.Begin);
                var read = 0;
                while (read < count)
                {
                    var n = _stream.Read(bytes, read, count - read);
                    if (n <= 0)
                        throw new EndOfStreamException($"{_stream.Name} ends inside a frame.");
                    read += n;
                }
                return bytes;
            }
        }
    }
}
