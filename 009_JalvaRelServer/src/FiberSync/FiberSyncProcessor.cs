/*
 * Reads fiber-optic chain settings from selected devices over Modbus, plans which device in each
 * chain acts as master and how many slaves each sees, and writes back only the settings that
 * differ. FiberSyncProcessor loads matching devices from the database and builds a
 * FiberDeviceController whose delegates do all device I/O. Configure runs four passes in order: a
 * pre-read command, a parameter read, per-chain planning and writing in ProcessGroup, and a
 * post-read command. Devices sharing a parallel key run one after another, while different keys
 * run concurrently. Check is a throttled background entry that holds device read locks until Stop;
 * SingleCheck runs at once with a fresh controller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using JalvaRel.Data;
using JalvaRel.Data.IXVANOR.Config;
using JalvaRel.IO.F73;
using JalvaRel.Server.DB;
using Modbus.Custom;
using Modbus.Device;
using Modbus.Message;

namespace JalvaRel.Server.FiberSync
{
	/// <summary>
	/// All device access goes through the constructor delegates, so the controller only orders,
	/// retries and plans.
	/// </summary>
	internal class FiberDeviceController<T>
	{
		private readonly object _lock = new object();

		private readonly List<FiberDevice<T>> _devices = new List<FiberDevice<T>>();

		private readonly Func<T, FiberDeviceParameters> _parameterSelector;

		private readonly Func<T, FiberDeviceParameters, bool> _parameterSetter;

		/// <summary>
		/// Devices whose key is equal are handled sequentially inside one Parallel.ForEach body, so
		/// they never run I/O at the same time; distinct keys run in parallel.
		/// </summary>
		private readonly Func<T, string> _parallelKeySelector;

		private readonly Func<T, bool> _preReadEvent;
		private readonly Func<T, bool> _postReadEvent;

		/// <summary>
		/// ReadAttempts bounds the pre-read, read and post-read retry loops; WriteAttempts bounds
		/// the setter loop.
		/// </summary>
		public int ReadAttempts { get; set; } = 3;
		public int WriteAttempts { get; set; } = 3;

		/// <summary>
		/// These are sleep delays in milliseconds after each failed attempt, not call timeouts;
		/// with the defaults a device failing all three reads adds 15 s.
		/// </summary>
		public int ParameterReadTimeout { get; set; } = 5000;

		public int ParameterWriteTimeout { get; set; } = 5000;

		public FiberDeviceController(
			IEnumerable<T> source,
			Func<T, FiberDeviceParameters> parameterSelector,
			Func<T, FiberDeviceParameters, bool> parameterSetter,
			Func<T, string> parallelKeySelector,
			Func<T, bool> preReadEvent,
			Func<T, bool> postReadEvent
			)
		{
			_preReadEvent = preReadEvent;
			_postReadEvent = postReadEvent;

			_parallelKeySelector = parallelKeySelector;
			_parameterSelector = parameterSelector;
			_parameterSetter = parameterSetter;

			// Devices are wrapped once, so Parameters and HasChanges persist between Configure
			// calls and the list is never refreshed.
			_devices.AddRange(source.Select(s => new FiberDevice<T>(s)));
		}

		public List<FiberDevice<T>> Devices
		{
			get
			{
				return _devices;
			}
		}

		/// <summary>
		/// Returns null when there are no devices; otherwise returns a lazy query that reads
		/// HasChanges each time it is enumerated, after the lock is released.
		/// </summary>
		public IEnumerable<T> Configure()
		{
			lock (_lock)
			{
				if (_devices.Count == 0)
				{
					return null;
				}
				// Materialized so all three passes use the same grouping.
				var parallelGroups = _devices.GroupBy(d => _parallelKeySelector(d.Source)).ToArray();

				Parallel.ForEach(parallelGroups, group =>
				{
					foreach (var device in group)
					{
						for (int i = 0; i < ReadAttempts; i++)
						{
							// A failed pre-read does not skip the device; it is still read and
							// planned.
							if (_preReadEvent(device.Source))
							{
								break;
							}
							Thread.Sleep(ParameterReadTimeout);
						}
					}
				});

				Parallel.ForEach(
				parallelGroups, group =>
				{
					foreach (var device in group)
					{
						// Reset first so values from an earlier run never survive a failed read.
						device.HasChanges = false;
						device.Parameters = default(FiberDeviceParameters);

						for (int i = 0; i < ReadAttempts; i++)
						{
							device.Parameters = _parameterSelector(device.Source);
							// Only Faulted is retried; after ReadAttempts faulted reads the device
							// stays Faulted.
							if (device.Parameters.Status != FiberDeviceStatus.Faulted)
							{
								break;
							}
							Thread.Sleep(ParameterReadTimeout);
						}
					}
				});

				// Faulted results carry Chain 0, so failed devices land in the chain 0 group.
				var chains = _devices.GroupBy(d => d.Parameters.Chain);

				foreach (var chain in chains)
				{
					ProcessGroup(new FiberDeviceGroup<T>(chain));
				}
				Parallel.ForEach(parallelGroups, group =>
				{
					foreach (var device in group)
					{
						for (int i = 0; i < ReadAttempts; i++)
						{
							if (_postReadEvent(device.Source))
							{
								break;
							}
							Thread.Sleep(ParameterReadTimeout);
						}
					}
				});
				return _devices.Where(d => d.HasChanges).Select(d => d.Source);
			}
		}

		/// <summary>
		/// Walks the chain in address order, making the first usable device of a run Master and the
		/// following usable devices Slaves. Example: four healthy devices, the first reporting
		/// DevicesVisible 3, give cnt = min(3, 3) = 3, so Master 3, then Slaves 2, 1 and 0. If it
		/// reported 1, device two becomes Slave 0 and device three starts a new master.
		/// </summary>
		private void ProcessGroup(FiberDeviceGroup<T> group)
		{
			var u = new List<FiberDevicePatameterPair<T>>();
			var isFirst = true;
			var cnt = 0;
			for (int i = 0; i < group.Children.Length; i++)
			{
				var c = group.Children[i];
				switch (c.Parameters.Status)
				{
					case FiberDeviceStatus.Faulted:
					case FiberDeviceStatus.NotSupported:
						// Faulted or NotSupported devices break the run and get no planned entry,
						// so they are neither written nor overwritten; the next usable device
						// becomes a master.
						isFirst = true;
						break;
					default:
						if (isFirst)
						{
							// Capped at the number of other devices in the whole chain.
							cnt = Math.Min(group.Children.Length - 1, c.Parameters.DevicesVisible);
							// A master immediately followed by a Faulted device is planned with
							// zero slaves.
							if (i < group.Children.Length - 1 && group.Children[i + 1].Parameters.Status == FiberDeviceStatus.Faulted)
							{
								cnt = 0;
							}
							u.Add(new FiberDevicePatameterPair<T>(c, new FiberDeviceParameters
							{
								Address = c.Parameters.Address,
								Chain = c.Parameters.Chain,
								DevicesVisible = cnt,
								Status = FiberDeviceStatus.Master
							}));
							// With zero slaves isFirst stays true, so the next usable device also
							// becomes a master.
							isFirst = cnt == 0;
							continue;
						}

						if (cnt > 0)
						{
							u.Add(new FiberDevicePatameterPair<T>(c, new FiberDeviceParameters
							{
								Address = c.Parameters.Address,
								Chain = c.Parameters.Chain,
								DevicesVisible = cnt - 1,
								Status = FiberDeviceStatus.Slave
							}));
							cnt--;
							if (cnt == 0)
							{
								isFirst = true;
							}
						}
						continue;
				}
			}

			Parallel.ForEach(u.GroupBy(d => _parallelKeySelector(d.Device.Source)), saveGroup =>
			{
				foreach (var d in saveGroup)
				{
					// Status is compared with the read status, but the slave count is compared
					// with the configured count, not the live SLAVES answer.
					if (d.Parameters.Status != d.Device.Parameters.Status || d.Parameters.DevicesVisible != d.Device.Parameters.DevicesVisibleConfig)
					{
						// HasChanges becomes true only after a successful write; if every attempt
						// fails it stays false.
						d.Device.HasChanges = false;
						for (int i = 0; i < WriteAttempts; i++)
						{
							if (_parameterSetter(d.Device.Source, d.Parameters))
							{
								d.Device.HasChanges = true;
								break;
							}
							Thread.Sleep(ParameterWriteTimeout);
						}
					}
					// The plan replaces the read parameters whether or not a write happened or
					// succeeded.
					d.Device.Parameters = d.Parameters;
				}
			});
		}
	}

	internal class FiberDeviceGroup<T>
	{
		public FiberDeviceGroup(IEnumerable<FiberDevice<T>> children)
		{
			// Ordering by Address fixes which device becomes master.
			Children = children.OrderBy(c => c.Parameters.Address).ToArray();
		}

		public int Geoup { get; set; }

		public FiberDevice<T>[] Children { get; }
	}

	/// <summary>
	/// DevicesVisible comes from the live SLAVES query; DevicesVisibleConfig comes from the stored
	/// setup.
	/// </summary>
	internal struct FiberDeviceParameters
	{
		public int Chain { get; set; }
		public int Address { get; set; }
		public int DevicesVisible { get; set; }
		public int DevicesVisibleConfig { get; set; }
		public FiberDeviceStatus Status { get; set; }
	}

	internal class FiberDevicePatameterPair<T>
	{
		public FiberDevicePatameterPair(FiberDevice<T> device, FiberDeviceParameters parameters)
		{
			Device = device;
			Parameters = parameters;
		}

		public FiberDevice<T> Device { get; }
		public FiberDeviceParameters Parameters { get; }
	}

	/// <summary>
	/// Synchronizes master/slave settings of devices linked by fiber optic chains.
	/// </summary>
	public class FiberSyncProcessor
	{
		private FiberDeviceController<DeviceInfo> _controller;
		private bool _isRunning;
		/// <summary>
		/// Sent with the SLAVETIME command before reading; PostReadEvent later sends 0.
		/// </summary>
		private const int SLAVETIMETIMEOUT = 1800;
		private const string SLAVETIME = "SLAVETIME";
		private const string SLAVES = "SLAVES";
		/// <summary>
		/// Starting 30 minutes back with a 3-hour interval means the first Check that does work
		/// comes about 2.5 hours after construction.
		/// </summary>
		private DateTime _lastCheck = DateTime.Now.Subtract(TimeSpan.FromMinutes(30));
		private readonly object _lock = new object();
		/// <summary>
		/// Serializes SLAVES queries across all parallel reads.
		/// </summary>
		private readonly object _commandLock = new object();
		public TimeSpan CheckInterval { get; set; } = TimeSpan.FromHours(3);


		/// <summary>
		/// Run device check
		/// </summary>
		public void Check()
		{
			// The lock covers only startup; the work runs on another task, and _isRunning blocks
			// overlap until Stop.
			lock (_lock)
			{
				if (_isRunning)
				{
					return;
				}

				if (DateTime.Now - _lastCheck < CheckInterval)
				{
					return;
				}
				_isRunning = true;
				try
				{
					// The device list is loaded once; the controller is kept for later runs.
					if (_controller == null)
					{
						var devices = FilterDevices(SqlCommands.GetDeviceInfo(DeviceQueryMode.RegularJalvarelAndModbus));
						_controller = new FiberDeviceController<DeviceInfo>(
							devices,
							ParameterSelector,
							ParameterSetter,
							d => d.ParallelKey,
							PreReadEvent,
							PostReadEvent);
					}

					if (_controller.Devices.Count > 0)
					{
						// Waits for read locks on every device ID; Stop releases them.
						DeviceReadLock.Factory.WaitMany(_controller.Devices.Select(d => d.Source.Id));
						Task.Factory.StartNew(RunTimeout);
					}
					else
					{
						Stop();
					}
				}
				catch (Exception exc)
				{
					// Stop also sets _lastCheck, so a failed start waits a full interval.
					Stop();
					OutDebugMessage(exc);
				}
			}
		}

		/// <summary>
		/// Checks devices and returns changed ones asynchronously.
		/// </summary>
		public async Task<List<DeviceInfo>> SingleCheckAsync()
		{
			// Null becomes an empty list, and ToList forces the lazy result inside the task.
			return await Task.Run(() => (SingleCheck() ?? Enumerable.Empty<DeviceInfo>()).ToList());
		}

		/// <summary>
		/// Checks devices and returns changed ones.
		/// </summary>
		public IEnumerable<DeviceInfo> SingleCheck()
		{
			// Uses no read locks and no throttle, and it is independent of Check's controller; it
			// returns null when no devices match.
			var devices = FilterDevices(SqlCommands.GetDeviceInfo(DeviceQueryMode.RegularJalvarelAndModbus));
			if (!devices.Any())
			{
				return null;
			}
			var controller = new FiberDeviceController<DeviceInfo>(
				devices,
				ParameterSelector,
				ParameterSetter,
				d => d.ParallelKey,
				PreReadEvent,
				PostReadEvent);
			return controller.Configure();
		}

		private void RunTimeout()
		{
			try
			{
				// A false result stops here; Run also calls Stop in its finally block.
				if (!TimeoutExecution.Run(Run, null, TimeSpan.FromMinutes(35)))
				{
					Stop();
				}
			}
			catch (Exception exc)
			{
				OutDebugMessage(exc);
			}
		}

		private void Run(object state)
		{
			try
			{
				// The lazy result is enumerated by Any and again by AppendLogMessages.
				var changed = _controller.Configure();
				if (changed != null && changed.Any())
				{
					AppendLogMessages(changed);
				}
			}
			catch (Exception exc)
			{
				OutDebugMessage(exc);
			}
			finally
			{
				Stop();
			}
		}

		private void Stop()
		{
			try
			{
				_isRunning = false;
				if (_controller != null && _controller.Devices.Count > 0)
				{
					DeviceReadLock.Factory.Release(_controller.Devices.Select(d => d.Source.Id));
				}
				// The interval is counted from the end of a run.
				_lastCheck = DateTime.Now;
			}
			catch (Exception exc)
			{
				OutDebugMessage(exc);
			}
		}

		private bool PreReadEvent(DeviceInfo device)
		{
			try
			{
				using (var master = ComplexReader.CreateMorbusMaster(device, false))
				{
					var cmd = Encoding.ASCII.GetBytes($"{SLAVETIME} {SLAVETIMETIMEOUT};");
					// Succeeds only when the device echoes exactly the bytes sent; an exception
					// returns false, which triggers a retry.
					return master.UserStrFunctionCode(device.Address, cmd).CustomDataArray.SequenceEqual(cmd);
				}
			}
			catch
			{
				return false;
			}
		}

		private bool PostReadEvent(DeviceInfo device)
		{
			try
			{
				using (var master = ComplexReader.CreateMorbusMaster(device, false))
				{
					// Any completed call counts as success, whatever the reply.
					master.UserStrFunctionCode(device.Address, Encoding.ASCII.GetBytes($"{SLAVETIME} 0;"));
					return true;
				}
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Writes resync log messages for the changed devices.
		/// </summary>
		/// <param name="devices"></param>
		private void AppendLogMessages(IEnumerable<DeviceInfo> devices)
		{
			try
			{
				var now = DateTime.Now;
				foreach (var device in devices)
				{
					// The log entry is tied to the device's first register; devices without one
					// are skipped.
					var id = device.Registers.FirstOrDefault();
					if (id != null)
					{
						var msg = DataStorageService.Current.AlarmListLog.Add(id.Id, 0, AlarmState.NEW, now, AlarmObject.LOG, null, null, true);
						if (msg == null)
						{
							// A null result or missing state ends the whole loop, not just this
							// device.
							return;
						}
						var s = msg.States.OrderByDescending(state => state.Time).FirstOrDefault();
						if (s == null)
						{
							return;
						}
						var nc = new[]
						{
							new StateCondition
							{
								Caller = device.Title,
								State = AlarmState.NEW,
								Description = Properties.Resources.LOG_ResyncMessage
							},
						};
						if (!nc.Any())
						{
							return;
						}
						s.UpdateConditions(nc);
						// A NONE entry one second later follows the NEW entry.
						DataStorageService.Current.AlarmListLog.Add(id.Id, 0, AlarmState.NONE, now.AddSeconds(1), AlarmObject.LOG, null, null, true);
					}
				}
			}
			catch
			{
				// ignored
			}
		}

		/// <summary>
		/// Lazy filter; only these exact type strings pass.
		/// </summary>
		private static IEnumerable<DeviceInfo> FilterDevices(IEnumerable<DeviceInfo> devices)
		{
			foreach (var d in devices)
			{
				switch (d.Type)
				{
					case "CDR":
					case "GIS-DM":
					case "PDAnalyzer":
					case "PDAnalyzer3":
						yield return d;
						break;
				}
			}
		}

		private FiberDeviceParameters ParameterSelector(DeviceInfo device)
		{
			// Starts as Faulted, so every early return and any unmatched device type reports
			// Faulted.
			var router = new FiberDeviceParameters
			{
				Address = device.Address,
				Status = FiberDeviceStatus.Faulted
			};
			try
			{
				using (var node = ComplexReader.CreateMorbusMaster(device, false))
				{
					var regs = node.ReadHoldingRegisters(device.Address, 32000, 4);
					if (regs.Length != 4)
					{
						return router;
					}
					// Only when the first register is 1 is the configuration read; otherwise the
					// result stays Faulted.
					if (regs[0] == 1)
					{
						var buf = Function73Reader.ReadComplexConfig(device.Address, node, new F73Data(1, 0, 0, 0, new byte[0]), regs);
						if (buf == null || buf.Length == 0)
						{
							return router;
						}
						switch (device.Type)
						{
							case "GIS-DM":
							case "CDR":
							case "PDAnalyzer":
							case "PDAnalyzer3":
								var s = buf.Deserialize<stSetup>();
								// Index 3 is the bit of value 8 in SyncType; when it is clear, the
								// device is NotSupported.
								var pdSyncType = new BitArray(new[] { s.PDSetupInfo.SyncType });
								if (pdSyncType[3] == false)
								{
									router.Status = FiberDeviceStatus.NotSupported;
									return router;
								}

								// Stored as a device count including itself; ParameterSetter
								// writes DevicesVisible + 1, the inverse.
								router.DevicesVisibleConfig = s.SetupInfo.FiberOpticCountDev - 1;
								if (s.SetupInfo.ClientServer[0] > 0)
								{
									router.Status = FiberDeviceStatus.Master;
								}
								else
								{
									router.Status = FiberDeviceStatus.Slave;
								}

								router.Chain = s.PDSetupInfo.FiberNetID;
								lock (_commandLock)
								{
									var r = node.UserStrFunctionCode(device.Address, Encoding.ASCII.GetBytes($"{SLAVES} ?;"));
									if (r == null || r.CustomDataArray == null)
									{
										return new FiberDeviceParameters { Address = device.Address, Status = FiberDeviceStatus.Faulted };
									}

									// An empty reply means the device does not support the query.
									if (r.CustomDataArray.Length == 0)
									{
										router.Status = FiberDeviceStatus.NotSupported;
									}
									else
									{
										var answer = Encoding.ASCII.GetString(r.CustomDataArray);
										if (answer.Contains(SLAVES) && !answer.ToUpperInvariant().Contains("ERROR"))
										{
											// An answer such as "SLAVES 2;" yields 2; a
											// non-numeric answer throws and the outer catch
											// reports Faulted.
											router.DevicesVisible = Convert.ToInt32(answer.Replace(SLAVES, string.Empty).Replace(";", string.Empty).Trim());
										}
										else
										{
											router.Status = FiberDeviceStatus.NotSupported;
										}
									}
								}
								break;
						}
					}
				}
				return router;
			}
			catch
			{
				return new FiberDeviceParameters { Address = device.Address, Status = FiberDeviceStatus.Faulted };
			}
		}

		private bool ParameterSetter(DeviceInfo device, FiberDeviceParameters parameters)
		{
			try
			{
				// Re-reads the current configuration so only the count and master flag change.
				using (var node = ComplexReader.CreateMorbusMaster(device, false))
				{
					var regs = node.ReadHoldingRegisters(device.Address, 32000, 4);
					if (regs.Length != 4)
					{
						return false;
					}
					if (regs[0] == 1)
					{
						var buf = Function73Reader.ReadComplexConfig(device.Address, node, new F73Data(1, 0, 0, 0, new byte[0]), regs);
						if (buf == null || buf.Length == 0)
						{
							return false;
						}
						switch (device.Type)
						{
							case "GIS-DM":
							case "CDR":
							case "PDAnalyzer":
							case "PDAnalyzer3":
								var s = buf.Deserialize<stSetup>();
								// Stored as a byte, so DevicesVisible 2 is written as 3.
								s.SetupInfo.FiberOpticCountDev = (byte)(parameters.DevicesVisible + 1);
								// Statuses other than Master or Slave leave the flag unchanged.
								switch (parameters.Status)
								{
									case FiberDeviceStatus.Master:
										s.SetupInfo.ClientServer[0] = 1;
										break;
									case FiberDeviceStatus.Slave:
										s.SetupInfo.ClientServer[0] = 0;
										break;
								}
								// The CRC is recalculated after the edits, before serialization.
								s.CalculateCrc();
								Function73Reader.WriteComplexConfig(device.Address, node, s.Serialize(), out var overlay, false, 2u);
								Function73Reader.ApplyComplexConfig(device.Address, node, overlay, 0u, false, 3u);
								// True once the write and apply calls complete without throwing.
								return true;
						}
					}
				}
				return false;
			}
			catch
			{
				return false;
			}
		}

		private static void OutDebugMessage(Exception exc)
		{
			ServerLog.Instance.Write("Fiber optic sync: " + exc.Message, ServerLogType.DataRead, ServerLogGroup.Error);
		}
	}
}
