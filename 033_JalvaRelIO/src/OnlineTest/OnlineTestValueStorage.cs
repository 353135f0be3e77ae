using System;
using System.Collections.Concurrent;
using System.Linq;

namespace JalvaRel.IO.OnlineTest
{
    /// <summary>
    /// The values of an online test by key, each with its trend. Its clock (Now) follows the PD device: ClearOlder sets
    /// it to the time of the latest frame, and it runs on from there; before the first frame it is the computer's.
    /// The test instruments' values are stamped with it, so all trends share the device's time line.
    /// </summary>
    public class OnlineTestValueStorage
    {
        private readonly object _clockLock = new object();
        private DateTime? _deviceTime;
        private DateTime _setAt;

        public ConcurrentDictionary<int, OnlineTestValue> Values { get; } = new ConcurrentDictionary<int, OnlineTestValue>();

        public DateTime Now
        {
            get
            {
                lock (_clockLock)
                {
                    return _deviceTime == null ? DateTime.Now : _deviceTime.Value + (DateTime.Now - _setAt);
                }
            }
        }

        /// <summary>
        /// Adds a point to the trend of key (the value made when missing); false for a value that is no number.
        /// </summary>
        public bool Append(double value, DateTime time, int key)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return false;
            }
            Values.GetOrAdd(key, k => new OnlineTestValue(k)).Append(value, time);
            return true;
        }

        /// <summary>
        /// Sets the clock to time (a new frame of the device) and drops the points stamped after it: they are left
        /// from before the device's clock went back.
        /// </summary>
        public void ClearOlder(DateTime time)
        {
            lock (_clockLock)
            {
                _deviceTime = time;
                _setAt = DateTime.Now;
            }
            foreach (var value in Values.Values)
            {
                foreach (var stale in value.Trend.Keys.Where(t => t > time).ToList())
                {
                    value.Trend.TryRemove(stale, out _);
                }
            }
        }

        /// <summary>
        /// Keeps the last seconds of every trend.
        /// </summary>
        public void Cleanup(double seconds)
        {
            var from = Now.AddSeconds(-seconds);
            foreach (var value in Values.Values)
            {
                foreach (var old in value.Trend.Keys.Where(t => t < from).ToList())
                {
                    value.Trend.TryRemove(old, out _);
                }
            }
        }

        /// <summary>
        /// Empties every value (they stay, so views bound to them go on).
        /// </summary>
        public void ClearAll()
        {
            foreach (var value in Values.Values)
            {
                value.Reset();
            }
        }

        /// <summary>
        /// The newest point of key when it is at most maxAge seconds old.
        /// </summary>
        public bool GetCurrentValue(int key, out double value, int maxAge)
        {
            value = double.NaN;
            if (!Values.TryGetValue(key, out var item) || item.Trend.IsEmpty)
            {
                return false;
            }
            var newest = item.Trend.Keys.Max();
            return newest >= Now.AddSeconds(-maxAge) && item.Trend.TryGetValue(newest, out value);
        }

        /// <summary>
        /// The peak-hold values hold the peak of their last seconds only.
        /// </summary>
        public void ResetPeakHold(int seconds)
        {
            var from = Now.AddSeconds(-seconds);
            foreach (var value in Values.Values.Where(v => v.IsPeakHold))
            {
                value.ResetPeak(from);
            }
        }

        /// <summary>
        /// The charge value takes the highest State of the template's thresholds it exceeds at the present test voltage
        /// (0 when none).
        /// </summary>
        public void ProcessThresholds(OnlineTestTemplate template)
        {
            if (!Values.TryGetValue((int)OnlineTestParameter.Q02, out var q02) || !Values.TryGetValue((int)OnlineTestParameter.Voltage, out var voltage))
            {
                return;
            }
            q02.State = template.Thresholds
                .Where(t => t.VoltageRange.IsIn(voltage.Value) && q02.Value > t.Value)
                .Select(t => t.State)
                .DefaultIfEmpty(0)
                .Max();
        }
    }
}
