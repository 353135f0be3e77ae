using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace JalvaRel.IO.F73
{
    /// <summary>
    /// A recording of live frames (.msrt), the layout this library gives it: "MSRT", version (16 bit), start time
    /// (ticks, 64 bit), then per frame its length (32 bit) and the frame (MonitorFrameCodec). Convert adds the index:
    /// per frame its time (ticks) and file offset (64 bit each), the frame count (32 bit) and "MSRI". Numbers high
    /// byte first.
    /// </summary>
    public class RuntimePlayer : IDisposable
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("MSRT"), IndexMagic = Encoding.ASCII.GetBytes("MSRI");
        private const int HeaderSize = 14;
        private readonly FileStream _file;

        /// <summary>
        /// A new recording in folder, named by its start time.
        /// </summary>
        public RuntimePlayer(string folder, DateTime start)
        {
            Filename = Path.Combine(folder, $"{start:yyyyMMdd_HHmmss_fff}.msrt");
            _file = new FileStream(Filename, FileMode.CreateNew, FileAccess.ReadWrite);
            var w = new MonitorFrameCodec.Writer(_file);
            _file.Write(Magic, 0, Magic.Length);
            w.UInt16(1);
            w.UInt32((uint)(start.Ticks >> 32));
            w.UInt32((uint)start.Ticks);
        }

        /// <summary>
        /// An existing recording, to read or (not readOnly) to Convert.
        /// </summary>
        public RuntimePlayer(string filename, bool readOnly)
        {
            Filename = filename;
            _file = new FileStream(filename, FileMode.Open, readOnly ? FileAccess.Read : FileAccess.ReadWrite, FileShare.Read);
            var magic = new byte[Magic.Length];
            if (_file.Read(magic, 0, magic.Length) != magic.Length || Encoding.ASCII.GetString(magic) != "MSRT")
                throw new InvalidDataException($"{filename} is no live data recording.");
        }

        public string Filename { get; }

        public void Append(MonitorDataObtainedEventArgs e)
        {
            if (e?.Descriptor == null)
                return;
            var frame = MonitorFrameCodec.EncodeFrame(e.Descriptor);
            lock (_file)
            {
                _file.Seek(0, SeekOrigin.End);
                new MonitorFrameCodec.Writer(_file).UInt32((uint)frame.Length);
                _file.Write(frame, 0, frame.Length);
                _file.Flush();
            }
        }

        /// <summary>
        /// Indexes the first maxFrames frames of the recording (a recording already indexed is left as it is); returns
        /// the frames indexed.
        /// </summary>
        public int Convert(int maxFrames = int.MaxValue)
        {
            lock (_file)
            {
                if (_file.Length >= HeaderSize + 8)
                {
                    var tail = new byte[4];
                    _file.Seek(-4, SeekOrigin.End);
                    _file.Read(tail, 0, 4);
                    if (Encoding.ASCII.GetString(tail) == "MSRI")
                        return -1;
                }
                var index = new List<KeyValuePair<long, long>>();
                long end = HeaderSize;
                _file.Seek(HeaderSize, SeekOrigin.Begin);
                var length = new byte[4];
                while (_file.Read(length, 0, 4) == 4)
                {
                    var frame = new byte[new MonitorFrameCodec.Reader(length).UInt32()];
                    if (_file.Read(frame, 0, frame.Length) != frame.Length)
                        break;
                    if (index.Count < maxFrames)
                        index.Add(new KeyValuePair<long, long>(MonitorFrameCodec.DecodeFrame(frame).Time.Ticks, end));
                    end = _file.Position;
                }
                // A frame cut short (the recorder stopped while writing it) is dropped.
                _file.SetLength(end);
                _file.Seek(end, SeekOrigin.Begin);
                var w = new MonitorFrameCodec.Writer(_file);
                foreach (var entry in index)
                {
                    w.UInt32((uint)(entry.Key >> 32));
                    w.UInt32((uint)entry.Key);
                    w.UInt32((uint)(entry.Value >> 32));
                    w.UInt32((uint)entry.Value);
                }
                w.UInt32((uint)index.Count);
                _file.Write(IndexMagic, 0, IndexMagic.Length);
                _file.Flush();
                return index.Count;
            }
        }

        public void Dispose()
        {
            _file.Dispose();
        }
    }
}
