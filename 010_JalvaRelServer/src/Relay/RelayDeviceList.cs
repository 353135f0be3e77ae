/*
 * Routes relay queries and commands to a device chosen by its key, with a list-wide lock around
 * each lookup. Calls go first to the list, which finds the device, then to that device, which
 * finds the relay. Because the list lock is held during a device's slow write, a call for any
 * other device waits behind it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Server.Relay
{
    public sealed class RelayDeviceList : IDisposable
    {
        private readonly List<RelayDevice> _items = new List<RelayDevice>();
        private readonly object _lock = new object();

        public List<RelayDevice> Items => _items;

        /// <summary>
        /// Checks only the cached relay lists, so it never touches a driver; duplicate device keys
        /// are all searched.
        /// </summary>
        public bool CanProcess(uint deviceKey, uint relayKey)
        {
            lock (_lock)
            {
                return _items
                    .Where(d => d.Key == deviceKey)
                    .SelectMany(d => d.Relays)
                    .Any(r => r.Key == relayKey);
            }
        }

        /// <summary>
        /// An unknown device key gives Undefined, the same result as an unknown relay on a known
        /// device.
        /// </summary>
        public RelayState GetState(uint deviceKey, uint relayKey)
        {
            lock (_lock)
            {
                var device = _items.FirstOrDefault(d => d.Key == deviceKey);
                if (device == null) return RelayState.Undefined;

                return device.GetState(relayKey);
            }
        }

        public bool SetByKey(uint deviceKey, uint relayKey, RelayState state)
        {
            lock (_lock)
            {
                // Only the first device with a matching key is used, so a duplicate key is never
                // reached by SetByKey.
                var device = _items.FirstOrDefault(d => d.Key == deviceKey);
                if (device == null) return false;

                return device.SetByKey(relayKey, state);
            }
        }

        /// <summary>
        /// Disposes each device in order but leaves them in the list.
        /// </summary>
        public void Dispose()
        {
            foreach (var item in _items)
            {
                item.Dispose();
            }
        }
    }
}
