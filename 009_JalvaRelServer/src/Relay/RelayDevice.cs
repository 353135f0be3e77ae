/*
 * Holds the relay hardware: a list of devices, each wrapping one driver and the relays it reports,
 * addressed by device key and relay key. Each list query takes the list's lock and then the
 * device's own lock. A write is therefore serialized both across devices and within a device. A
 * device opens its driver in the constructor, and construction fails if the driver cannot be
 * opened. Writes use retries and fixed pauses, and success is judged from the relay's State
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace JalvaRel.Server.Relay
{
    public sealed class RelayDeviceList : IDisposable
    {
        private readonly List<RelayDevice> _items = new List<RelayDevice>();
        private readonly object _lock = new object();

        /// <summary>
        /// Returns the live list without locking. Additions made through it bypass _lock.
        /// </summary>
        public List<RelayDevice> Items
        {
            get
            {
                return this._items;
            }
        }

        public bool CanProcess(uint deviceKey, uint relayKey)
        {
            // True only when a device with this key exists and its driver reported a relay with
            // this key.
            lock (_lock)
                return Items.Where(d => d.Key == deviceKey).SelectMany(d => d.Relays).Any(r => r.Key == relayKey);
        }

        public RelayState GetState(uint deviceKey, uint relayKey)
        {
            lock (_lock)
            {
                var rd = _items.FirstOrDefault(d => d.Key == deviceKey);
                // An unknown device reads as Undefined. ProcessRelay then treats any defined
                // desired state as a change.
                if (rd == null)
                    return RelayState.Undefined;
                return rd.GetState(relayKey);
            }
        }

        public bool SetByKey(uint deviceKey, uint relayKey, RelayState state)
        {
            lock (_lock)
            {
                var rd = _items.FirstOrDefault(d => d.Key == deviceKey);
                // An unknown device reports failure without touching any hardware.
                if (rd == null)
                    return false;
                return rd.SetByKey(relayKey, state);
            }
        }

        public void Dispose()
        {
            foreach (var i in _items)
            {
                i.Dispose();
            }
        }
    }

    public sealed class RelayDevice : IDisposable
    {
        private readonly IRelayDriver _driver;
        private readonly object _lock = new object();
        /// <summary>
        /// Retry count, used both for opening the driver in the constructor and for each write.
        /// Changing it after construction affects only writes.
        /// </summary>
        private int _attempts = 3;
        private readonly List<Relay> _relays = new List<Relay>();

        public RelayDevice(IRelayDriver driver, int key)
        {
            Key = key;
            // A null driver, for example from an unrecognised driver id, fails here before any
            // open is attempted.
            _driver = driver ?? throw new ArgumentException("Device is NULL!");
            if (!_driver.IsOpened)
            {
                // Tries to open up to _attempts times and stops at the first success. An already
                // opened driver is used as is.
                for (var i = 0; i < _attempts; i++)
                {
                    if (_driver.Open())
                        break;
                }
            }

            if (!_driver.IsOpened)
                throw new Exception("Can't init driver!");
            // The relay set is fixed at construction from what the driver reports.
            _relays.AddRange(_driver.InitRelays());
        }

        public IRelayDriver Driver
        {
            get
            {
                return _driver;
            }
        }

        public int Attempts
        {
            get
            {
                return _attempts;
            }
            set
            {
                _attempts = value;
            }
        }

        public int Key { get; private set; }

        public List<Relay> Relays
        {
            get
            {
                return this._relays;
            }
        }

        public RelayState GetState(uint key)
        {
            lock (_lock)
            {
                var r = _relays.FirstOrDefault(rly => rly.Key == key);
                if (r == null)
                    return RelayState.Undefined;
                return r.State;
            }
        }

        public bool SetByKey(uint key, RelayState state)
        {
            lock (_lock)
            {
                try
                {
                    var r = _relays.FirstOrDefault(rly => rly.Key == key);
                    if (r == null)
                        return false;
                    // Fixed pauses surround every write: 300 ms before, 200 ms after each failed
                    // attempt, and 100 ms in finally. With 3 failing attempts, the device and list
                    // locks are held for about 300 + 3×200 + 100 = 1000 ms.
                    Thread.Sleep(300);
                    for (var i = 0; i < _attempts; i++)
                    {
                        if (_driver.Write(r, state))
                        {
                            // SetTime is stamped only on a write the driver reported as
                            // successful.
                            r.SetTime = DateTime.Now;
                            break;
                        }
                        Thread.Sleep(200);
                    }

                    // Success is read back from the relay's State rather than from Write's return
                    // value. It is true only when State now equals the requested state and that
                    // state is defined.
                    return r.State == state && r.State != RelayState.Undefined;
                }
                finally
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            _driver.Dispose();
        }
    }

    /// <summary>
    /// One relay channel. State starts Undefined and SetTime starts at DateTime.MinValue until a
    /// write succeeds.
    /// </summary>
    public sealed class Relay
    {
        private RelayState _state = RelayState.Undefined;
        private DateTime _setTime = DateTime.MinValue;

        public Relay(int key)
        {
            Key = key;
        }

        public int Key { get; private set; }

        public DateTime SetTime
        {
            get
            {
                return _setTime;
            }
            set
            {
                _setTime = value;
            }
        }

        public RelayState State
        {
            get
            {
                return _state;
            }
            set
            {
                _state = value;
            }
        }

        public override string ToString()
        {
            return $"{Key}: {_state}";
        }
    }
}
