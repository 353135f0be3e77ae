using System;
using System.Collections.Generic;

namespace PDUnit.Communication
{
    /// <summary>
    /// Cuts a byte stream into frames. Bytes of an unfinished frame are kept for the next Parse;
    /// bytes before a sync pair and frames with a wrong CRC are dropped.
    /// </summary>
    public class FrameProcessor
    {
        public const int MAXPAYLOAD = 64 * 1024 * 1024;
        private readonly List<byte> _buffer = new List<byte>();
        private readonly object _lock = new object();

        public int BadFrames { get; private set; }

        public IEnumerable<Frame> Parse(byte[] data)
        {
            var result = new List<Frame>();
            lock (_lock)
            {
                if (data != null) _buffer.AddRange(data);
                while (true)
                {
                    var start = FindSync();
                    if (start < 0)
                    {
                        // Keeps a trailing first sync byte, its pair may come with the next read.
                        var keep = _buffer.Count > 0 && _buffer[_buffer.Count - 1] == Frame.SYNC0 ? 1 : 0;
                        _buffer.RemoveRange(0, _buffer.Count - keep);
                        break;
                    }
                    if (start > 0) _buffer.RemoveRange(0, start);
                    if (_buffer.Count < Frame.HEADERSIZE) break;

                    var length = BitConverter.ToInt32(new[] { _buffer[3], _buffer[4], _buffer[5], _buffer[6] }, 0);
                    if (length < 0 || length > MAXPAYLOAD)
                    {
                        BadFrames++;
                        _buffer.RemoveRange(0, 2);
                        continue;
                    }
                    var total = Frame.HEADERSIZE + length + Frame.CRCSIZE;
                    if (_buffer.Count < total) break;

                    var bytes = _buffer.GetRange(0, total).ToArray();
                    var crc = Frame.Crc16(bytes, 2, total - 2 - Frame.CRCSIZE);
                    if (bytes[total - 2] != (byte)(crc & 0xFF) || bytes[total - 1] != (byte)(crc >> 8))
                    {
                        // A wrong CRC means the sync pair was not a frame start: search again after it.
                        BadFrames++;
                        _buffer.RemoveRange(0, 2);
                        continue;
                    }
                    var payload = new byte[length];
                    Array.Copy(bytes, Frame.HEADERSIZE, payload, 0, length);
                    result.Add(new Frame((StackCommand)bytes[2], payload));
                    _buffer.RemoveRange(0, total);
                }
            }
            return result;
        }

        public void Flush()
        {
            lock (_lock) _buffer.Clear();
        }

        private int FindSync()
        {
            for (int i = 0; i + 1 < _buffer.Count; i++)
                if (_buffer[i] == Frame.SYNC0 && _buffer[i + 1] == Frame.SYNC1)
                    return i;
            return -1;
        }
    }
}
