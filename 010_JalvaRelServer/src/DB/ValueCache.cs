/*
 * Keeps the latest value of each device signal in memory, grouped by device key, in one shared
 * ValueCache instance. Set passes a value to a CachedDevice, creating the device on first use, and
 * that device creates or updates the CachedValue for the signal id. Both GetValue lookups call
 * StartCleanup first, so pruning runs on the reader's thread once 30 minutes have passed since the
 * last cleanup or ClearAll. Pruning drops values not updated within CacheLifespan, trims each
 * device to an equal share of MaxEntries by oldest value time, and removes devices left empty.
 */
namespace JalvaRel.Server.DB
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Concurrent;
    using System.Linq;

    /// <summary> Cache of device signals values </summary>
    public sealed class ValueCache
    {
        /// <summary>
        /// Wall-clock time of the last cleanup or ClearAll; StartCleanup compares it with
        /// _cleanupSpan.
        /// </summary>
        private DateTime _lastCleanup = DateTime.Now;
        private readonly TimeSpan _cleanupSpan = TimeSpan.FromMinutes(30d);
        /// <summary>
        /// Set while Cleanup runs, so that a lookup arriving meanwhile skips starting another pass.
        /// </summary>
        private bool _isCleaning = false;

        private readonly ConcurrentDictionary<long, CachedDevice> _devices = new ConcurrentDictionary<long, CachedDevice>();

        /// <summary> Singleton instance </summary>
        public static ValueCache Instance => instance;
        private static readonly ValueCache instance = new ValueCache();

        /// <summary> Clear all Device cache </summary>
        public void ClearAll()
        {
            _devices.Clear();
            _lastCleanup = DateTime.Now;
        }

        private TimeSpan _cacheLifespan = TimeSpan.FromHours(4d);
        /// <summary> Cache lifespan in hours </summary>
        public TimeSpan CacheLifespan
        {
            get => _cacheLifespan;
            set => _cacheLifespan = value;
        }

        /// <summary>
        /// Total budget across all devices; Cleanup splits it evenly, so 2,000,000 entries over 400
        /// devices allows 5,000 values per device.
        /// </summary>
        private int  _maxEntries = 2000000;
        /// <summary> Maximum cache entries </summary>
        public int MaxEntries
        {
            get => _maxEntries;
            set => _maxEntries = value;
        }

        /// <summary> Get last value of the signal </summary>
        /// <param name="signalId">  Signal identifier </param>
        /// <returns> Cached signal value or NULL </returns>
        public CachedValue GetValue(long signalId)
        {
            try
            {
                // Pruning happens before the search, so a value older than the lifespan can be
                // dropped just before it would have been returned.
                StartCleanup();

                var result = default(CachedValue);
                // Every device is searched in turn and the first device holding the id wins; if
                // several devices hold the same id, the dictionary's enumeration order decides
                // which is returned.
                foreach (var device in _devices)
                {
                    result = device.Value.GetValue(signalId);
                    if (result != null)
                        return result;
                }
                return null;

            }
            catch (Exception exc)
            {
                OutError(exc);
                return null;
            }
        }
        /// <summary> Get last value of the signal </summary>
        /// <param name="deviceKey">  Device key </param>
        /// <param name="address">    Signal address </param>
        /// <param name="deviceType">  device type </param>
        /// <returns> Cached signal value or NULL </returns>
        public CachedValue GetValue(long deviceKey, uint address, out string deviceType)
        {
            deviceType = null;
            try
            {
                StartCleanup();
                // deviceType is filled whenever the device is cached, even when no value matches
                // the address, and stays null for an unknown key.
                if (_devices.TryGetValue(deviceKey, out var device))
                {
                    deviceType = device.Type;
                    return device.GetValueByAddress(address);
                }
                return null;

            }
            catch (Exception exc)
            {
                OutError(exc);
                return null;
            }
        }

        private void StartCleanup()
        {
            try
            {
                if (_isCleaning)
                    return;

                // Cleanup runs synchronously inside the calling lookup, so that one call pays for
                // the whole pass.
                if ((DateTime.Now - _lastCleanup) > _cleanupSpan)
                    Cleanup();
            }
            catch { _isCleaning = false; };

        }

        /// <summary> Remove elapsed cached information </summary>
        private void Cleanup()
        {
            try
            {
                _isCleaning = true;

                // Each device gets an equal share of MaxEntries however many signals it holds, and
                // integer division rounds the share down.
                var maxCacheCountPerDevice = _maxEntries / _devices.Count;
                // Iterates a snapshot so devices can be removed from the dictionary during the
                // loop.
                foreach (var pair in _devices.ToArray())
            {
                // A failure on one device is skipped so the remaining devices are still pruned.
                try
                    {
                        pair.Value.Cleanup(_cacheLifespan);
                        pair.Value.Keep(maxCacheCountPerDevice);
                        // Devices whose values all expired or were trimmed are removed, so later
                        // lookups no longer scan them.
                        if (pair.Value.Values.Count == 0)
                            _devices.TryRemove(pair.Key, out _);

                    }
                    catch { continue; }
                }
            }
            catch (Exception exc)
            {
                OutError(exc);
            }
            finally
            {
                _isCleaning = false;
                // Set in finally so the 30-minute wait restarts even when the pass fails.
                _lastCleanup = DateTime.Now;
            }

        }

        /// <summary> Get time of the last database write of the signal </summary>
        /// <param name="deviceKey">  Device key </param>
        /// <param name="signalId"> Signal identifier </param>
        /// <returns> Last database write time or DateTime.MinValue </returns>
        public DateTime GetChangeTime(long deviceKey, uint signalId)
        {
            try
            {
                // Returns DateTime.MinValue for an unknown device or signal; a known signal that
                // was never marked as written reports the time its CachedValue was created.
                if (_devices.TryGetValue(deviceKey, out var device) && device.Values.TryGetValue(signalId, out var value)) 
                {
                    return value.LastDBTime;
                }
                return DateTime.MinValue;
            }
            catch{
                return DateTime.MinValue;
            }
        }

        /// <summary> Set signal value </summary>
        /// <param name="deviceKey">     Device identifier </param>
        /// <param name="deviceId">      Device identifier </param>
        /// <param name="sourceDevice">   Device </param>
        /// <param name="signalId">      Signal identifier </param>
        /// <param name="address">       Signal address </param>
        /// <param name="value">         Signal value </param>
        /// <param name="state">         Signal state </param>
        /// <param name="time">          Value time </param>
        public void Set(long deviceKey, long deviceId, DeviceInfo sourceDevice, long signalId, uint address, double value, int state, DateTime time)
        {
            try
            {
                if (!_devices.TryGetValue(deviceKey, out var device))
                {
                    // Type and Id come from the first Set for this key; later calls never change
                    // them.
                    device = new CachedDevice { Type = sourceDevice.Type, Id = deviceId };
                    _devices.TryAdd(deviceKey, device);
                }
                device.SetValue(signalId, address, (short)state, value, time);
            }
            catch (Exception exc)
            {
                OutError(exc);
            }
        }

        private void OutError(Exception exc)
        {

        }
    }

    public sealed class CachedDevice
    {
        private readonly ConcurrentDictionary<long, CachedValue> _values = new ConcurrentDictionary<long, CachedValue>();

        public string Type { get; set; }
        public long Id { get; set; }
        internal ConcurrentDictionary<long, CachedValue> Values => _values;

        /// <summary> Keep limited count of device's signal </summary>
        /// <param name="count">  Limit </param>
        public void Keep(int count)
        {
            try
            {
                // Nothing is removed while the device holds fewer than count values.
                if (_values.Count < count)
                    return;

                // Removes values by their own Time, oldest first, until fewer than count remain,
                // so a device holding exactly 5,000 values under a limit of 5,000 ends with 4,999.
                foreach (var value in _values.OrderBy(v => v.Value.Time).ToArray())
                {
                    _values.TryRemove(value.Key, out _);
                    if (_values.Count < count)
                        return;
                }
            }
            catch (Exception exc)
            {
                OutError(exc);
            }

        }

        public void Cleanup(TimeSpan cacheLifespan)
        {
            var time = DateTime.Now;
            // Expiry uses UpdateTime, when the value was last stored, not the value's own Time;
            // with the 4-hour default, a signal not set for over four hours is dropped.
            foreach (var value in _values.Where(v => (time - v.Value.UpdateTime) > cacheLifespan).ToArray())
                _values.TryRemove(value.Key, out _);
        }

        public void SetValue(long id, uint address, short state, double value, DateTime time)
        {
            // The signal id is the key, and the address is recorded only when the value is first
            // created, so a later call with another address keeps the first one.
            var item = GetValue(id);
            if (item == null)
            {
                item = new CachedValue { Address = address };
                item.Update(value, state, time);
                _values.TryAdd(id, item);
                return;
            }
            item.Update(value, state, time);
        }

        public CachedValue GetValueByAddress(uint address)
        {
            try
            {
                // Linear scan over all values; if several share the address, the first one met in
                // enumeration is returned.
                return _values.Values.FirstOrDefault(v => v.Address == address);
            }
            catch (Exception exc)
            {
                OutError(exc);
                return null;
            }
        }

        public CachedValue GetValue(long id)
        {
            try
            {
                if (_values.TryGetValue(id, out var value))
                {
                    return value;
                }

                return null;
            }
            catch (Exception exc)
            {
                OutError(exc);
                return null;
            }
        }

        private void OutError(Exception exc)
        {

        }
    }

    public sealed class CachedValue
    {
        /// <summary>
        /// Starts at creation time and advances only through IsWritedInDb; GetChangeTime reports
        /// it.
        /// </summary>
        private DateTime _lastDBTime = DateTime.Now;
        private DateTime _updateTime = DateTime.Now;

        public uint Address { get; set; }


        public double Value { get; set; }
        public short State { get; set; }
        public DateTime LastDBTime => _lastDBTime;
        /// <summary>
        /// Time is the value's own timestamp passed in by the caller, while UpdateTime is the local
        /// clock at storage; Keep orders by the first and Cleanup expires by the second.
        /// </summary>
        public DateTime Time { get; private set; }
        public DateTime UpdateTime { get => _updateTime; set => _updateTime = value; }

        public void IsWritedInDb()
        {
            _lastDBTime = DateTime.Now;
        }

        public void Update(double value, short state, DateTime time)
        {
            _updateTime = DateTime.Now;
            Time = time;
            State = state;
            Value = value;
        }

        public override string ToString()
        {
            // Address 12 with value 3.5 gives "12: 3.5000", using the current culture's decimal
            // separator.
            return string.Format("{0}: {1:0.0000}", Address, Value);
        }
    }
}
