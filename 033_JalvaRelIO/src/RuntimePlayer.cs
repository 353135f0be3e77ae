using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalvaRel.Data;
using JalvaRel.Data.IXVANOR;
using JalvaRel.Data.PDSingnalHandlers;
using JalvaRel.IO.F73;

namespace JalvaRel.IO
{
    /// <summary>
    /// Records live frames into a recording (.msrt, layout: RecordingFile) named by its start time in ticks, or plays
    /// one back: once NewDataObtained has a handler, the frames follow each other as they were recorded (a gap of more
    /// than MaxGap is cut to it) from Time on, round and round (Overflow at each new round), unless IsPaused.
    /// Convert writes the index and the footer: the PRPD matrix of the channels up to a number (at most the 8 of the
    /// GIS-DM layout), PhaseBins by AmplitudeBins cells between the lowest and highest amplitude of the channel.
    /// </summary>
    public class RuntimePlayer : IDisposable
    {
        public const int PhaseBins = 128, AmplitudeBins = 64;
        private static readonly TimeSpan MaxGap = TimeSpan.FromSeconds(5);
        private readonly FileStream _file;
        private readonly bool _recording;
        private readonly object _sync = new object();
        private List<Tuple<DateTime, long>> _index;
        private MonitorDataObtainedEventHandler _newData;
        private Thread _thread;
        private volatile bool _disposed;
        private int _position;
        private int _appended;

        /// <summary>
        /// A new recording in folder, named by its start time.
        /// </summary>
        public RuntimePlayer(string folder, DateTime start)
        {
            Filename = Path.Combine(folder, $"{start.Ticks}.msrt");
            _file = new FileStream(Filename, FileMode.CreateNew, FileAccess.ReadWrite);
            _recording = true;
            RecordingFile.WriteHeader(_file, start);
            File = new RecordingFile(_file);
            Created = start;
        }

        /// <summary>
        /// An existing recording, to read or (not readOnly) to Convert.
        /// </summary>
        public RuntimePlayer(string filename, bool readOnly)
        {
            Filename = filename;
            _file = new FileStream(filename, FileMode.Open, readOnly ? FileAccess.Read : FileAccess.ReadWrite, FileShare.Read);
            File = new RecordingFile(_file);
            Created = File.ReadStart();
        }

        public string Filename { get; }

        public RecordingFile File { get; }

        /// <summary>
        /// The start time of the recording.
        /// </summary>
        public DateTime Created { get; }

        /// <summary>
        /// The frames recorded so far (recording); the frames of the index (converted recording); else null.
        /// </summary>
        public int? IndexCount => _recording ? _appended : File.IsConverted ? Index.Count : null;

        public DateTime Min => Index.Count > 0 ? Index[0].Item1 : Created;

        public DateTime Max => Index.Count > 0 ? Index[Index.Count - 1].Item1 : Created;

        /// <summary>
        /// Where the playback is; set it to go on from the first frame at or after it.
        /// </summary>
        public DateTime Time
        {
            get
            {
                lock (_sync)
                    return _position < Index.Count ? Index[_position].Item1 : Max;
            }
            set
            {
                lock (_sync)
                {
                    var position = Index.FindIndex(f => f.Item1 >= value);
                    _position = position < 0 ? Index.Count : position;
                }
            }
        }

        public bool IsPaused { get; set; }

        /// <summary>
        /// The phase shift the frames are shown with instead of the recorded one; null: the recorded one.
        /// </summary>
        public double? CustomPhaseShift { get; set; }

        public event MonitorDataObtainedEventHandler NewDataObtained
        {
            add
            {
                lock (_sync)
                {
                    _newData += value;
                    if (_thread == null && !_recording)
                    {
                        _thread = new Thread(Play) { IsBackground = true, Name = "Playback" };
                        _thread.Start();
                    }
                }
            }
            remove
            {
                lock (_sync)
                    _newData -= value;
            }
        }

        /// <summary>
        /// The playback came to the end and starts again.
        /// </summary>
        public event EventHandler Overflow;

        private List<Tuple<DateTime, long>> Index
        {
            get
            {
                lock (_sync)
                    return _index ?? (_index = _recording ? new List<Tuple<DateTime, long>>() : File.ReadIndex());
            }
        }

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
                _appended++;
            }
        }

        /// <summary>
        /// Whether the recording lacks its index and footer.
        /// </summary>
        public bool NeedConversion()
        {
            return !File.IsConverted;
        }

        /// <summary>
        /// Indexes the recording and writes its footer anew from the channels up to maxChannel (a frame cut short, left by a
        /// recorder stopped while writing it, is dropped); returns the frames indexed.
        /// </summary>
        public int Convert(int maxChannel = int.MaxValue)
        {
            lock (_file)
            {
                var frames = File.Scan().ToList();
                var index = frames.Select(f => Tuple.Create(f.Item3.Time, f.Item1)).ToList();
                var end = frames.Count > 0 ? frames[frames.Count - 1].Item2 : RecordingFile.HeaderSize;
                File.WriteIndex(end, index, Footer(frames.Select(f => f.Item3), maxChannel));
                lock (_sync)
                    _index = index;
                return index.Count;
            }
        }

        /// <summary>
        /// The PRPD matrices of the footer; null when the recording is not converted.
        /// </summary>
        public MatrixCollection LoadMatrix()
        {
            var footer = File.ReadFooter();
            if (footer == null)
                return null;
            var first = Index.Count > 0 ? File.ReadFrame(Index[0].Item2) : null;
            return GisDmSignalHandler.ReadMatrix(footer, new PdChannelCollection<IComplexPulse>(), first?.Freq > 0 ? first.Freq : 50);
        }

        /// <summary>
        /// The frames from Time on for span as a recording of their own (converted) in the temporary folder; returns its
        /// file.
        /// </summary>
        public Task<string> CeopAsync(TimeSpan span)
        {
            var from = Time;
            return Task.Run(() =>
            {
                var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                string file;
                using (var crop = new RuntimePlayer(folder, from))
                {
                    foreach (var entry in Index.Where(f => f.Item1 >= from && f.Item1 <= from + span))
                        crop.Append(new MonitorDataObtainedEventArgs(File.ReadFrame(entry.Item2)));
                    crop.Convert();
                    file = crop.Filename;
                }
                return file;
            });
        }

        private void Play()
        {
            try
            {
                PlayFrames();
            }
            catch (Exception)
            {
                // A frame that cannot be read (or the file closed by Dispose) ends the playback.
            }
        }

        private void PlayFrames()
        {
            while (!_disposed)
            {
                if (IsPaused || Index.Count == 0)
                {
                    Thread.Sleep(50);
                    continue;
                }
                MonitorDataDescriptor frame;
                TimeSpan wait;
                lock (_sync)
                {
                    if (_position >= Index.Count)
                    {
                        _position = 0;
                        ThreadPool.QueueUserWorkItem(state => Overflow?.Invoke(this, EventArgs.Empty));
                    }
                    frame = File.ReadFrame(Index[_position].Item2);
                    _position++;
                    wait = _position < Index.Count ? Index[_position].Item1 - frame.Time : TimeSpan.Zero;
                }
                if (CustomPhaseShift.HasValue)
                    frame.PhShiftManual = CustomPhaseShift.Value;
                _newData?.Invoke(this, new MonitorDataObtainedEventArgs(frame));
                Thread.Sleep(wait < TimeSpan.Zero ? TimeSpan.Zero : wait > MaxGap ? MaxGap : wait);
            }
        }

        /// <summary>
        /// The PRPD matrix block (GIS-DM layout) of the frames' pulses, channels 0 to maxChannel (at most 7).
        /// </summary>
        private static byte[] Footer(IEnumerable<MonitorDataDescriptor> frames, int maxChannel)
        {
            var channels = frames.SelectMany(f => f.Data).Where(d => d.Channel <= maxChannel && d.Channel < stAvgPDTables.ChannelCount)
                .GroupBy(d => (int)d.Channel).ToDictionary(g => g.Key, g => g.ToList());
            var tables = new stAvgPDTables
            {
                PRPDTablePhaseResolution = PhaseBins,
                PRPDTableAmplResolution = AmplitudeBins,
                PDTableParam = new stAvgPDTableParam[stAvgPDTables.ChannelCount]
            };
            var cells = new MemoryStream();
            foreach (var channel in channels.OrderBy(c => c.Key))
            {
                var pulses = channel.Value.SelectMany(d => d.Pulses).ToList();
                if (pulses.Count == 0)
                    continue;
                float min = (float)pulses.Min(p => p.ActualAmplitude), max = (float)pulses.Max(p => p.ActualAmplitude);
                var counts = pulses
                    .GroupBy(p => Tuple.Create(Math.Min(PhaseBins - 1, (int)((p.Phase % 360 + 360) % 360 / 360 * PhaseBins)),
                                               max > min ? (int)Math.Round((p.ActualAmplitude - min) / (max - min) * (AmplitudeBins - 1)) : 0))
                    .ToList();
                foreach (var cell in counts)
                {
                    cells.WriteByte((byte)cell.Key.Item1);
                    cells.WriteByte((byte)cell.Key.Item2);
                    var count = BitConverter.GetBytes((ushort)Math.Min(ushort.MaxValue, cell.Count()));
                    cells.Write(count, 0, 2);
                }
                tables.PDTableParam[channel.Key] = new stAvgPDTableParam
                {
                    On = 1,
                    Min = min,
                    Max = max,
                    PRPDAvgs = (uint)channel.Value.Sum(d => d.SinCount),
                    Amplitude = Math.Max(Math.Abs(min), Math.Abs(max)),
                    PDI = (float)channel.Value.Average(d => d.PDI),
                    Q02mV = (float)channel.Value.Average(d => d.Q02()),
                    PRPDPackedSize = (uint)counts.Count * 4
                };
            }
            return tables.Serialize().Concat(cells.ToArray()).ToArray();
        }

        public void Dispose()
        {
            _disposed = true;
            _file.Dispose();
        }
    }
}
