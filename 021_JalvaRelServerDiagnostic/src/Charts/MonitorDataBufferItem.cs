using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JalvaRel.Data;
using JalvaRel.Data.IXVANOR;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// The frames of one channel that MonitorDataBuffer keeps, by frame time. Each frame also carries the host time it
    /// arrived at, which the buffer's trimming counts from. Enumerating gives a snapshot, so readers on other threads
    /// are not disturbed by frames added or trimmed meanwhile.
    /// </summary>
    public class MonitorDataBufferItem : IEnumerable<KeyValuePair<DateTime, MonitorData>>
    {
        private readonly SortedDictionary<DateTime, MonitorData> _frames = new SortedDictionary<DateTime, MonitorData>();
        private readonly Dictionary<DateTime, DateTime> _arrived = new Dictionary<DateTime, DateTime>();

        public int Count
        {
            get { lock (_frames) return _frames.Count; }
        }

        /// <summary>
        /// Whether the channel is UHF, by its newest frame.
        /// </summary>
        public bool IsUhf => Last()?.IsUHF ?? false;

        /// <summary>
        /// The channel's measurement type, by its newest frame.
        /// </summary>
        public MeasurementType GetMeasurementType() => Last()?.MeasurementType ?? MeasurementType.NotSet;

        /// <summary>
        /// Measurement time of the frames that still hold their pulses (the PRPD window): the sum of their periods over
        /// the mains frequency.
        /// </summary>
        public TimeSpan Lenght
        {
            get { lock (_frames) return Duration(_frames.Values.Where(f => f.Pulses.Count > 0)); }
        }

        /// <summary>
        /// The newest frame, or null.
        /// </summary>
        public MonitorData Last()
        {
            lock (_frames)
                return _frames.Count == 0 ? null : _frames.Values.Last();
        }

        /// <summary>
        /// The unblocked pulse amplitudes of the frames within span of the newest frame time, and the measurement
        /// time they cover.
        /// </summary>
        public KeyValuePair<TimeSpan, float[]> GetQ02Data(TimeSpan span)
        {
            lock (_frames)
            {
                if (_frames.Count == 0)
                    return new KeyValuePair<TimeSpan, float[]>(TimeSpan.Zero, new float[0]);
                var newest = _frames.Keys.Last();
                var frames = _frames.Where(f => newest - f.Key < span && f.Value.Pulses.Count > 0).Select(f => f.Value).ToList();
                var amps = frames.SelectMany(f => f.Pulses).Where(p => p != null && !p.IsBlocked).Select(p => (float)p.ActualAmplitude).ToArray();
                return new KeyValuePair<TimeSpan, float[]>(Duration(frames), amps);
            }
        }

        internal void Add(DateTime time, MonitorData data, DateTime arrived)
        {
            lock (_frames)
            {
                _frames[time] = data;
                _arrived[time] = arrived;
            }
        }

        /// <summary>
        /// Frames older than trend are dropped; frames older than prpd keep their values but lose their pulses.
        /// </summary>
        internal void Keep(DateTime now, TimeSpan prpd, TimeSpan trend)
        {
            lock (_frames)
            {
                foreach (var time in _frames.Keys.ToList())
                {
                    var age = now - _arrived[time];
                    if (age > trend)
                    {
                        _frames.Remove(time);
                        _arrived.Remove(time);
                    }
                    else if (age > prpd)
                    {
                        _frames[time].ReleasePulses();
                    }
                }
            }
        }

        internal void IncreaseLife(TimeSpan span)
        {
            lock (_frames)
            {
                foreach (var time in _arrived.Keys.ToList())
                    _arrived[time] += span;
            }
        }

        private static TimeSpan Duration(IEnumerable<MonitorData> frames)
        {
            var seconds = frames.Sum(f => f.Parent != null && f.Parent.Freq > 0 ? f.SinCount / f.Parent.Freq : 0);
            return TimeSpan.FromSeconds(seconds);
        }

        public IEnumerator<KeyValuePair<DateTime, MonitorData>> GetEnumerator()
        {
            List<KeyValuePair<DateTime, MonitorData>> snapshot;
            lock (_frames)
                snapshot = _frames.ToList();
            return snapshot.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
