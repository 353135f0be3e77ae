/*
 * Loads relay entries from the database, builds the relay hardware list, and drives each relay
 * from incoming signal values. Values arrive through ProcessValues. A 5-second timer also replays
 * entries that have a set time and are flagged pending, and re-applies entries waiting on
 * confirmation once the database reports a newer confirmation time. Both paths funnel into
 * ProcessRelay under one lock, so a timer pass and an incoming batch never write relays at the
 * same time. The shared instance is built once by Init and falls back to an empty controller if
 * loading fails.
 */
using JalvaRel.Server.DB;
using JalvaRel.Server.Relay;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace JalvaRel.Server.Relay
{
    public class RelayControllerInitializer
    {
        /// <summary>
        /// Replaceable hook: assigning a subclass here changes how driver ids map to drivers for
        /// every later Init.
        /// </summary>
        public static RelayControllerInitializer Current { get; set; } = new RelayControllerInitializer();

        public virtual IRelayDriver GetRelayDriver(string id)
        {
            if (string.IsNullOrEmpty(id))
                return null;
            // Case-insensitive substring match, so an id such as "unidaq piso-p16r16" also selects
            // this driver. Any other id yields null, which makes the RelayDevice constructor
            // throw.
            if (id.ToUpperInvariant().Contains("PISO-P16R16"))
                return new UniDAQPISOP16R16RelayDriver();
            return null;
        }
    }

    public sealed class RelayController : IDisposable
    {
        private readonly Timer _timer = new Timer(5000);
        private readonly List<RelayEntry> _items = new List<RelayEntry>();
        private readonly RelayDeviceList _deviceList;
        private readonly object _lock = new object();
        /// <summary>
        /// Starting point for confirmation queries. Init replaces it with the database maximum when
        /// any entry is confirmable.
        /// </summary>
        private DateTime _lastConfirmed = new DateTime(2000, 1, 1);

        public static RelayController Factory
        {
            get
            {
                return factory;
            }
        }

        /// <summary>
        /// Created when the class's static members are first used. After that, every caller shares
        /// this one controller and its timer.
        /// </summary>
        private static readonly RelayController factory = Init();

        private static IRelayDriver GetRelayDriver(string id)
        {
            return RelayControllerInitializer.Current.GetRelayDriver(id);
        }

        private static RelayController Init()
        {
            try
            {
                var items = SqlCommands.GetRelays();
                var dl = new RelayDeviceList();
                // One device is created per distinct RelayDeviceId and DriverId pair. Every device
                // uses the driver named by the server setting rather than the group's own
                // DriverId.
                foreach (var d in items.GroupBy(r => r.RelayDeviceId))
                {
                    foreach (var drv in d.GroupBy(r => r.DriverId))
                    {
                        // A device whose driver cannot be created or opened is left out.
                        // CanProcess then rejects its entries, so they are silently ignored.
                        try
                        {
                            var dv = new RelayDevice(GetRelayDriver(ServerVariables.Factory.RelayController), (int)d.Key);
                            dl.Items.Add(dv);
                        }
                        catch
                        {
                        }
                    }
                }
                var rc = new RelayController(dl, items);
                if (items.Any(i => i.IsConfirmable))
                {
                    // Seeds _lastConfirmed from the default 2000-01-01 value. Confirmations
                    // already stored at startup therefore do not trigger a re-apply on the first
                    // timer pass.
                    var c = SqlCommands.GetMaxConfirmTime(rc.LastConfirmed);
                    if (c != null)
                        rc._lastConfirmed = c.Value;
                }
                foreach (var r in items)
                {
                    r.InitDelays();
                }
                return rc;
            }
            catch
            {
                // Any failure while loading yields a controller with no devices and no entries.
                // Its timer still runs but finds nothing to process.
                return new RelayController(new RelayDeviceList(), new RelayEntry[]{ });

            }
        }

        public DateTime LastConfirmed
        {
            get
            {
                return _lastConfirmed;
            }
        }

        public RelayController(RelayDeviceList deviceList, IEnumerable<RelayEntry> items)
        {
            // The constructor starts the timer immediately, so the timer may fire before the
            // caller has finished adjusting the instance, as Init does with _lastConfirmed.
            _items.AddRange(items);
            _deviceList = deviceList;
            _timer.Elapsed += _timer_Elapsed;
            _timer.Start();
        }

        public BitArray ReadDI(uint deviceKey)
        {
            var d = _deviceList.Items.FirstOrDefault(i => i.Key == deviceKey);
            // Returns null when no device has this key.
            if (d == null)
                return null;
            return d.Driver.ReadDiByte();
        }

        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (_lock)
            {
				try
				{
					// Stopping the timer here and restarting it in finally means the 5-second gap
					// counts from the end of each pass, and the timer restarts even after an
					// exception.
					_timer.Stop();
					// Retries entries marked pending whose set time has been recorded, using their
					// stored value and state.
					var pengings = _items.Where(i => i.IsPenging && i.SetTime != DateTime.MinValue);
					foreach (var p in pengings)
					{
						ProcessRelay(p, p.LastValue, p.LastPrivilixState);
					}

					var cond = _items.Where(i => i.IsConfirmable && i.IsLastStateIsCondition());
					if (cond.Any())
					{
						var confirm = SqlCommands.GetMaxConfirmTime(_lastConfirmed);
						// Re-applies only when the database time has moved past the last seen one.
						// Each newer confirmation therefore triggers one re-apply of every waiting
						// entry, all stamped with the same time.
						if (confirm != null && confirm.Value > _lastConfirmed)
						{
							_lastConfirmed = confirm.Value;
							var n = DateTime.Now;
							foreach (var i in cond)
							{
								i.ConfirmTime = n;
								ProcessRelay(i, i.LastValue, i.LastPrivilixState);
							}
						}
					}
				}
				catch (Exception exc)
				{
					OutDebugMessage(exc);
				}
				finally
				{
					_timer.Start();
				}
          }
        }

        public void ProcessValues(IEnumerable<RelayControllerValue> values)
        {
            lock (_lock)
            {
                try
                {
                    // Inner join on SignalId. Values with no matching entry are dropped, and a
                    // signal bound to several entries drives each of them.
                    var pairs = values.Join(_items, a => a.SignalId, b => b.SignalId, (a, b) => new {Value = a, Relay = b});
                    foreach (var p in pairs)
                    {
                        ProcessRelay(p.Relay, p.Value.Value, p.Value.State);
                    }
                }
                catch (Exception ex)
                {
                    // An exception skips the rest of the batch. The error is logged rather than
                    // thrown to the caller.
                    OutDebugMessage(ex);
                }
            }
        }

        /// <summary>
        /// The relay is written only when the desired state is defined and differs from the
        /// hardware state. LastValue and LastPrivilixState are stored even when the write fails, so the
        /// timer can retry with them.
        /// </summary>
        private void ProcessRelay(RelayEntry relay, double value, double state)
        {
            if (!_deviceList.CanProcess(relay.RelayDeviceId, relay.RelayKey))
                return;

            var st = relay.GetDesiredState(value, state);
            if (st == RelayState.Undefined)
                return;

            var cs = _deviceList.GetState(relay.RelayDeviceId, relay.RelayKey);
            if (st == cs)
                return;
            // LastState and ResetTime change only after a confirmed hardware write. SetTime is
            // stamped only when the new state is a condition state, which is what lets the timer's
            // pending retry pick the entry up.
            if (_deviceList.SetByKey(relay.RelayDeviceId, relay.RelayKey, st))
            {
                var n = DateTime.Now;
                relay.LastState = st;
                relay.ResetTime = n;
                if (relay.IsLastStateIsCondition())
                    relay.SetTime = n;
            }
            relay.LastValue = value;
            relay.LastPrivilixState = state;
        }

        private void OutDebugMessage(Exception exc)
        {
            ServerLog.Instance.Write($"Relay: {exc}", ServerLogType.DataRead, ServerLogGroup.Error);
        }

        public void Dispose()
        {
            // Taking the lock waits for any running timer pass or value batch to finish before the
            // timer and drivers are disposed.
            lock (_lock)
            {
                _timer.Dispose();
                _deviceList.Dispose();
            }
        }
    }
}
