/*
 * Wraps one relay driver, opening it at construction and keeping the relays it reports. Relays are
 * looked up by key, reads return their cached state and writes go through the driver with retries
 * and fixed pauses. One lock serializes reads and writes, so a slow write delays every other call
 * on the same device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace JalvaRel.Server.Relay
{
    public sealed class RelayDevice : IDisposable
    {
        private readonly IRelayDriver _driver;
        private readonly object _lock = new object();
        private int _attempts = 3;

        /// <summary>
        /// A null driver throws ArgumentException before any open attempt; the open loop uses the
        /// field's default of 3, since Attempts can only be changed after construction.
        /// </summary>
        public RelayDevice(IRelayDriver driver, int key)
        {
            Key = key;
            _driver = driver ?? throw new ArgumentException("Device is NULL!");

            if (!_driver.IsOpened)
            {
                for (var i = 0; i < _attempts; i++)
                {
                    if (_driver.Open()) break;
                }
            }

            // Still closed after every attempt means construction fails and InitRelays is never
            // called.
            if (!_driver.IsOpened) throw new Exception("Can't init driver!");

            _relays.AddRange(_driver.InitRelays());
        }

        public IRelayDriver Driver => _driver;
        public int Attempts { get => _attempts; set => _attempts = value; }
        public int Key { get; private set; } = 0;

        private readonly List<Relay> _relays = new List<Relay>();
        public List<Relay> Relays => _relays;

        public RelayState GetState(uint key)
        {
            lock (_lock)
            {
                // The int relay key is compared with the uint argument as long, so relays with
                // negative keys never match.
                var relay = _relays.FirstOrDefault(r => r.Key == key);
                if (relay == null) return RelayState.Undefined;

                return relay.State;
            }
        }

        /// <summary>
        /// Success is judged from the relay's State after the loop, not from Write's return, and an
        /// Undefined state counts as failure.
        /// </summary>
        public bool SetByKey(uint key, RelayState state)
        {
            lock (_lock)
            {
                try
                {
                    var relay = _relays.FirstOrDefault(r => r.Key == key);
                    if (relay == null) return false;

                    Thread.Sleep(300);

                    // With three failing attempts the lock is held about 300 + 3×200 + 100 = 1000
                    // ms.
                    for (int i = 0; i < _attempts; i++)
                    {
                        if (_driver.Write(relay, state))
                        {
                            // SetTime changes only when a Write reports success.
                            relay.SetTime = DateTime.Now;
                            break;
                        }
                        Thread.Sleep(200);
                    }

                    return relay.State == state && relay.State != RelayState.Undefined;
                }
                finally
                {
                    // Runs even on the early false return for an unknown key, so every call pauses
                    // at least 100 ms.
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            _driver.Dispose();
        }
    }
}
