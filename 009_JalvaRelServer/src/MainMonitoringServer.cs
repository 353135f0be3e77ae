/*
 * Runs device polling. The constructor sets global settings and builds a ProcessManager that
 * groups device processes by ParallelKey, and Start begins polling. Initialize, the manager's
 * callback, reloads the device list, runs stored commands and adds, updates or removes processes
 * to match. Each execution reads one device through a ComplexReader unless DeviceReadLock holds
 * it, tracking the device in Busy while it runs. Group events link members to a group master and
 * clear skip flags afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using JalvaRel.IO.F73;
using JalvaRel.PdExpert;
using JalvaRel.Server.ComplexSignals;
using JalvaRel.Server.DB;
using JalvaRel.Server.Exchange;
using JalvaRel.Server.FiberSync;
using JalvaRel.Server.ProcessManagement;
using Classification;

namespace JalvaRel.Server
{
	public sealed class MainMonitoringServer : IDisposable
	{
		private readonly ProcessManager<DeviceInfo> _processManager;
		/// <summary>
		/// Static, so it is shared by every instance and is not reset by Dispose.
		/// </summary>
		public static bool IsStarted { get; set; }
		
		public TimeSpan DeviceQuerySpan { get; set; } = TimeSpan.FromMinutes(60);
		
		private readonly object _deviceQueryLock = new object();
		private List<DeviceInfo> _activeDevices;
		private DateTime _lastDeviceQueryTime = DateTime.MinValue;

		public ConcurrentDictionary<uint, uint> Busy { get; } = new ConcurrentDictionary<uint, uint>();
		public MainMonitoringServer(string connectionString)
		{
			DefaultHandlersExtended.Check();
			ClassifierManager.Init(new DefaultClassifierPlugin());
			
			ComplexSignalProcessor.Context = this;
			
			SqlCommands.ConnectionString = connectionString;
			Diagnostic.SqlCommands.ConnectionString = connectionString;
			
			// Server variables must be loaded here, before the acoustic scale, the block size and
			// MaxProcessRunTime below read ServerVariables.Factory.
			InitServerVariables();

			JalvaRel.Data.PrivilixConstants.Display.LinearScaleForAcoustic = ServerVariables.Factory.LinearScaleForAcoustic;

			if (ServerVariables.Factory.ForceF73BlockSize > 0) {
				Function73Reader.ForceBlockSize = ServerVariables.Factory.ForceF73BlockSize;
			}

			// Devices are keyed by ParallelKey, Initialize is the refresh callback, and processes
			// are sorted by device Address.
			_processManager = new ProcessManager<DeviceInfo>(d => d.ParallelKey, Initialize, 1000)
			{
				MaxProcessRunTime = TimeSpan.FromMinutes(ServerVariables.Factory.MaxDeviceReadTime),
				ProcessSortCallback = p => p.Arguments.Address
			};

			_processManager.Execution += ProcessManagerExecution;
			_processManager.Error += ProcessManagerError;
			_processManager.GroupPollingStarted += _processManager_GroupPollingStarted;
			_processManager.GroupPollingFinished += _processManager_GroupPollingFinished;

			// The table checks run on a background task, so construction does not wait for them
			// and their failures are only logged.
			System.Threading.Tasks.Task.Factory.StartNew(CheckDbTables);
			
			IsStarted = true;
		}

		private void _processManager_GroupPollingFinished(object sender, GroupPollEventArgs<DeviceInfo> e)
		{
			try {
				foreach (var item in e.Group) {
					if (item.Arguments.IsSkippedByGroupMaster) {
						item.Arguments.IsSkippedByGroupMaster = false;
						// Each device the master skipped has its flag cleared and LastCall set to
						// DateTime.MinValue, the earliest value the field can hold.
						item.LastCall = DateTime.MinValue;
					}
				}
			} catch {}
		}

		private readonly FiberSyncProcessor _fiberSyncProcessor = new FiberSyncProcessor();
		
		private void _processManager_GroupPollingStarted(object sender, GroupPollEventArgs<DeviceInfo> e)
		{
			try {
				// The group is rebuilt from all processes that share the first member's
				// ParallelKey. The first process whose Type GroupMasterManager accepts becomes
				// master, and every other member links to it. Without a master nothing changes; an
				// empty group throws, and the exception is swallowed.
				var groups = _processManager.Processes.Where(p => p.Arguments.ParallelKey == e.Group[0].Arguments.ParallelKey);
				var master = groups.FirstOrDefault(m => GroupMasterManager.IsGroupMaster(m.Arguments.Type));
				if (master == null) return;

				foreach (var item in groups) {
					item.Arguments.IsSkippedByGroupMaster = false;
					if (item.Arguments.Id != master.Arguments.Id) {
						item.Arguments.GroupMasterLink = master.Arguments;
					}
				}
				
			} catch {}
		}

		public ProcessManager<DeviceInfo> ProcessManager => _processManager;

		private void InitServerVariables()
		{
			try {
				var data = SqlCommands.GetStoredData("PRIVILIX_SERVER_VARIABLES");
				// A missing record leaves ServerVariables.Factory unchanged, while a read or parse
				// failure replaces it with defaults.
				if (data == null) return;
				
				ServerVariables.Factory = ServerVariables.FromByteArray(data);
			} catch (Exception exc) {
				OutDebugMessage(exc);
				ServerVariables.Factory = new ServerVariables();				
			}
		}
		
        public static void CheckDbTables()
        {
            try {
                SqlCommands.CheckMonitoringTable();
                SqlCommands.CheckRuleTable();
                
                SqlCommands.CheckDatSignalsInfoTable();

                SysLogDevice.SetLogSpan();
            } catch (Exception exc) {
                OutDebugMessage(exc);
            }
        }

        /// <summary>
        /// On a refresh the cache is reloaded, then matching devices are returned as clones.
        /// Otherwise matching devices are returned as clones. On error the database is read
        /// directly, unfiltered.
        /// </summary>
        public List<DeviceInfo> GetDevices(Func<DeviceInfo,bool> deviceSelector)
        {
			lock (_deviceQueryLock) {
				try {
					// Refreshes when the cache is missing, empty or older than DeviceQuerySpan
					// (sixty minutes by default). Clones keep callers from changing the cached
					// objects.
					if (_activeDevices == null || _activeDevices.Count == 0 || DateTime.Now - _lastDeviceQueryTime > DeviceQuerySpan) {
						ServerLog.Instance.Write("Reading device data from database", ServerLogType.DataRead, ServerLogGroup.Message);
						_lastDeviceQueryTime = DateTime.Now;
						_activeDevices = SqlCommands.GetDeviceInfo(DeviceQueryMode.RegularJalvarelAndModbus);
						return _activeDevices.Where(deviceSelector).Select(d => d.Clone()).ToList();
					}

					var result = new List<DeviceInfo>();
					foreach (var device in _activeDevices) {
						if (deviceSelector(device)) {
							result.Add(device.Clone());
						}
					}
					return result;
				} catch {
					return SqlCommands.GetDeviceInfo(DeviceQueryMode.RegularJalvarelAndModbus);	
				}
			}
        }
        
        /// <summary>
        /// Edits the passed process list in place to match the current device list.
        /// </summary>
        private void Initialize(List<ProcessManagerProcessInfo<DeviceInfo>> processes)
        {
			if (ServerVariables.Factory.FiberOpticChainCheck) {
				_fiberSyncProcessor.Check();
			}

			if (!_datSignalTimeChecked) {
				_datSignalTimeChecked = true;
				SqlCommands.CheckDatSignalTime();
			}
			
			InitExchangeFactory();
            var list = GetDevices(d => true);
			
			ExecuteCommands(list);
			
			var forRemove = new List<ProcessManagerProcessInfo<DeviceInfo>>();

            // Processes are matched to devices by Id. With processes {1,2} and devices {2,3},
            // process 1 is removed, process 2 gets the fresh clone and its ReadSpan, and process 3
            // is added. Replacing Arguments drops per-run state such as GroupMasterLink, because
            // clones start without it.
            foreach (var item in processes.FullOuterJoin(list, a => a.Arguments.Id, b => b.Id, (a, b, id) => new { a, b })) {
                if (item.a == null) {
                    processes.Add(new ProcessManagerProcessInfo<DeviceInfo>(item.b.ReadSpan, item.b));
                } else {
                    if (item.b != null) {
                        item.a.Interval = item.b.ReadSpan;
                        item.a.Arguments = item.b;
                    } else if (item.a != null) {
                        forRemove.Add(item.a);
                    }
                }
            }
            
            if (forRemove.Count > 0) {
				foreach (var item in forRemove) {
					processes.Remove(item);
				}
			}
        }

		private void ProcessManagerError(object state, ProcessManagerErrorEventArgs e)
		{
			OutDebugMessage(e.Exception);
		}

		private void ProcessManagerExecution(object sender, ProcessManagerExecutionEventArgs<DeviceInfo> e)
		{
			DeviceInfo configInfo = e.Process.Arguments;
			// A locked device is skipped with a log entry and is never added to Busy.
			if (DeviceReadLock.Factory.IsLocked(configInfo.Id)) {
				ServerLog.Instance.Write(string.Format("Device UN={0} is LOCKED!", configInfo.UniqueId),
				                         ServerLogType.DataRead, ServerLogGroup.Message, configInfo.UniqueId);
				return;
			}
			try {
				if (!Busy.ContainsKey(configInfo.Id)) {
					// Busy maps Id to UniqueId for the duration of the read, and the finally block
					// removes the entry even if reading throws.
					Busy.TryAdd(configInfo.Id, configInfo.UniqueId);
				}
				using (var reader = configInfo.CreateReader()) {
					var saveTime = default(DateTime);
					var configCrc = default(int);
					// Reading happens only when the last save time and config CRC could be
					// fetched; otherwise the reader is created and disposed without a read.
					if (SqlCommands.GetLastSavetimeAndConfigCrc(configInfo.Id, out saveTime, out configCrc)) {
						reader.Read(saveTime, configCrc);
					}
					// The pause applies only in groups of more than one process. Wait sleeps for
					// 500 ms for CDR and GIS-DM devices and does nothing for other types.
					if (e.ProcessesInParallelGroup > 1) {
						// Каналы, сгруппированные по параметру configInfo.Attributes[5] (адрес dat-файла)
						Wait(configInfo);
					}
					return;
				}
			} finally {
				if (Busy.ContainsKey(configInfo.Id)) {
					uint uid;
					Busy.TryRemove(configInfo.Id, out uid);
				}
			}
		}

		public void Start()
		{
			_processManager.Start();
		}

        private static void OutDebugMessage(Exception exc)
        {
            ServerLog.Instance.Write("Parallel reader: " + exc.Message, ServerLogType.DataRead, ServerLogGroup.Error);
        }

        private bool _datSignalTimeChecked;
        
		private bool IsExchangeFactoriInitialized { get; set; }
		private void InitExchangeFactory()
		{
			try {
				if (!IsExchangeFactoriInitialized) {
					var data = SqlCommands.GetStoredData("EXCHANGEFACTORY");
					// The flag is set before the null check, so a missing record is not looked up
					// again. An exception thrown before this line leaves the flag false, and the
					// load is retried on the next call.
					IsExchangeFactoriInitialized = true;
					if (data == null) return;
					
					ExchangeFactory.Factory = ExchangeFactory.FromByteArray(data);
				}
			} catch { }
		}

		private bool IsCommandFactoriInitialized { get; set; }
		private void ExecuteCommands(List<DeviceInfo> devices)
		{
			try {
				if (!IsCommandFactoriInitialized) {
					var data = SqlCommands.GetStoredData("COMMANDINTARFACE");
					IsCommandFactoriInitialized = true;
					if (data == null) return;
					
					CommandInterface.Factory = CommandInterface.FromByteArray(data);
				}

				// Runs on every call once the flag is set, including after a first load that found
				// no record and returned early. Errors are swallowed.
				CommandInterface.Factory.Process(devices);
			} catch { }
		}

		private void Wait(DeviceInfo device)
		{
			if (device == null) return;
			var dt = device.Type;
			if (dt == "CDR" || dt == "GIS-DM") {
				System.Threading.Thread.Sleep(500);
			}
		}
		
		public void Dispose()
		{
			// Clears the static context set by the constructor, so the processor no longer refers
			// to this server.
			ComplexSignalProcessor.Context = null;
			_processManager?.Dispose();
		}
	}
}
