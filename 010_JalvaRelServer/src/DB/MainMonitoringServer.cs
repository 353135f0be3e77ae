/*
 * Schedules and runs periodic reads of devices stored in the database. The constructor sets up
 * storage, classifiers, connection strings, schema and server variables, then builds a
 * ProcessManager that groups processes by each device's ParallelKey. The Initialize callback given
 * to the manager reloads the cached device list, runs stored commands, and matches processes to
 * devices by Id. Each execution reads one device through a ComplexReader while its Id sits in
 * Busy. Group polling events link group members to a group master and clear skip flags afterwards.
 * Start must be called to begin polling.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Classification;
using JalvaRel.Invadb;
using JalvaRel.IO.F73;
using JalvaRel.PdExpert;
using JalvaRel.Server.ComplexSignals;
using JalvaRel.Server.Exchange;
using JalvaRel.Server.FiberSync;
using JalvaRel.Server.PostProcessors;
using JalvaRel.Server.ProcessManagement;

namespace JalvaRel.Server.DB
{
    public sealed class MainMonitoringServer : IDisposable
    {
        /// <summary>
        /// Set to true when a constructor finishes; Dispose does not clear it.
        /// </summary>
        public static bool IsStarted { get; set; }
        /// <summary>
        /// Maximum age of the cached device list before GetDevices rereads it from the database.
        /// </summary>
        public TimeSpan DeviceQuerySpan { get; set; } = TimeSpan.FromMinutes(60);
        /// <summary>
        /// Maps device Id to UniqueId for each read in progress; the entry is removed in a finally
        /// block, so a failed read does not leave it behind.
        /// </summary>
        public ConcurrentDictionary<long, long> Busy { get; } = new ConcurrentDictionary<long, long>();
        private readonly ProcessManager<DeviceInfo> _processManager;
        private readonly object _deviceQueryLock = new object();
        private readonly FiberSyncProcessor _fiberSyncProcessor = new FiberSyncProcessor();
        /// <summary>
        /// Cache guarded by _deviceQueryLock; null until the first GetDevices call.
        /// </summary>
        private List<DeviceInfo> _activeDevices;
        private DateTime _lastDeviceQueryTime = DateTime.MinValue;
        /// <summary>
        /// Makes CheckDatSignalTime run only on the first Initialize call of this instance.
        /// </summary>
        private bool _datSignalTimeChecked;
        public MainMonitoringServer(string connectionString)
        {
            DataStorageService.Init(() => new DataStorageMySql());
            DefaultHandlersExtended.Check();
            ClassifierManager.Init(new DefaultClassifierPlugin(), null);
            ComplexSignalProcessor.Context = this;
            // Both connection strings must be set before CheckDbTables and InitServerVariables,
            // which go through SqlCommands.
            Diagnostic.SqlCommands.ConnectionString = connectionString;
            SqlCommands.ConnectionString = connectionString;
            CheckDbTables();
            InitServerVariables();
            // Runs after InitServerVariables, so the stored settings, not the defaults, are
            // applied.
            JalvaRel.Data.PrivilixConstants.Display.LinearScaleForAcoustic = ServerVariables.Factory.LinearScaleForAcoustic;
            // Only a positive value overrides the reader's block size; zero or less leaves it as
            // it is.
            if (ServerVariables.Factory.ForceF73BlockSize > 0)
            {
                Function73Reader.ForceBlockSize = ServerVariables.Factory.ForceF73BlockSize;
            }

            // Processes with the same ParallelKey form one group, ordered by device address; the
            // run-time limit comes from MaxDeviceReadTime, in minutes.
            _processManager = new ProcessManager<DeviceInfo>(d => d.ParallelKey, Initialize, 1000)
            {
                MaxProcessRunTime = TimeSpan.FromMinutes(ServerVariables.Factory.MaxDeviceReadTime),
                ProcessSortCallback = p => p.Arguments.Address
            };
            _processManager.Execution += ProcessManagerExecution;
            _processManager.Error += ProcessManagerError;
            _processManager.GroupPollingStarted += _processManager_GroupPollingStarted;
            _processManager.GroupPollingFinished += _processManager_GroupPollingFinished;
            IsStarted = true;
        }

        /// <summary>
        /// After a group finishes, members that the group master skipped get their flag cleared and
        /// LastCall moved to the earliest possible time. Any exception is swallowed.
        /// </summary>
        private void _processManager_GroupPollingFinished(object sender,
            GroupPollEventArgs<DeviceInfo> e)
        {
            try
            {
                foreach (var p in e.Group)
                {
                    if (p.Arguments.IsSkippedByGroupMaster)
                    {
                        p.Arguments.IsSkippedByGroupMaster = false;
                        p.LastCall = DateTime.MinValue;
                    }
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Takes the ParallelKey from the first group member, so an empty group throws and is
        /// swallowed by the catch. With no master-type process in the group, nothing is changed.
        /// </summary>
        private void _processManager_GroupPollingStarted(object sender,
            GroupPollEventArgs<DeviceInfo> e)
        {
            try
            {
                // A deferred query, evaluated again by FirstOrDefault and by the loop below.
                var processes = _processManager.Processes
                    .Where(p => p.Arguments.ParallelKey == e.Group[0].Arguments.ParallelKey);
                var groupMasterProcess = processes.FirstOrDefault(m =>
                    GroupMasterManager.IsGroupMaster(m.Arguments.Type));

                if (groupMasterProcess == null) return;

                // задем свойства для всех ведомых
                foreach (var p in processes)
                {
                    p.Arguments.IsSkippedByGroupMaster = false;
                    if (p.Arguments.Id != groupMasterProcess.Arguments.Id)
                    {
                        p.Arguments.GroupMasterLink = groupMasterProcess.Arguments;
                    }
                }
            }
            catch
            {
                // ignored
            }
        }

        public ProcessManager<DeviceInfo> ProcessManager => _processManager;
        /// <summary>
        /// A missing record keeps the current Factory. A read or parse error is logged and replaced
        /// by default variables.
        /// </summary>
        private void InitServerVariables()
        {
            try
            {
                var buff = SqlCommands.GetStoredData("PRIVILIX_SERVER_VARIABLES");
                if (buff == null) return;
                ServerVariables.Factory = ServerVariables.FromByteArray(buff);
            }
            catch (Exception exc)
            {
                OutDebugMessage(exc);
                ServerVariables.Factory = new ServerVariables();
            }
        }
        /// <summary>
        /// Uses SqlCommands.ConnectionString, so that string must be assigned before this static
        /// method is called.
        /// </summary>
        public static void CheckDbTables()
        {
            SysLogDevice.SetLogSpan();
            using (var validator = new InvadbSchemeValidator(SqlCommands.ConnectionString, OutDebugMessage))
            {
                validator.Execute();
            }
        }
        /// <summary>
        /// Returns the cached object itself, not a clone, or null when nothing has been loaded yet.
        /// </summary>
        public DeviceInfo GetActiveDevice(Func<DeviceInfo, bool> predicate)
        {
            lock (_deviceQueryLock)
            {
                return _activeDevices?.FirstOrDefault(predicate);
            }
        }
        /// <summary>
        /// Reloads the cache when it is empty or older than DeviceQuerySpan. With the 60-minute
        /// default, a list read 61 minutes ago is read again. Matching devices are returned as
        /// clones. On any exception the full, unfiltered list is read straight from the database.
        /// </summary>
        public List<DeviceInfo> GetDevices(Func<DeviceInfo, bool> deviceSelector)
        {
            lock (_deviceQueryLock)
            {
                try
                {
                    if (_activeDevices == null || _activeDevices.Count == 0 ||
                        DateTime.Now - _lastDeviceQueryTime > DeviceQuerySpan)
                    {
                        ServerLog.Instance.Write("Reading device data from database", ServerLogType.DataRead,
                            ServerLogGroup.Message);
                        _lastDeviceQueryTime = DateTime.Now;
                        _activeDevices = SqlCommands.GetDeviceInfo(DeviceQueryMode.RegularJalvarelAndModbus);
                    }

                    var devices = new List<DeviceInfo>();
                    foreach (var d in _activeDevices)
                    {
                        if (deviceSelector(d))
                        {
                            devices.Add(d.Clone());
                        }
                    }

                    return devices;
                }
                catch
                {
                    return SqlCommands.GetDeviceInfo(DeviceQueryMode.RegularJalvarelAndModbus);
                }
            }
        }
        /// <summary>
        /// Runs the fiber-chain check when enabled, reads the exchange and command settings once,
        /// then matches the process list to the current devices by Id.
        /// </summary>
        private void Initialize(List<ProcessManagerProcessInfo<DeviceInfo>> processes)
        {
            if (ServerVariables.Factory.FiberOpticChainCheck)
            {
                _fiberSyncProcessor.Check();
            }

            if (!_datSignalTimeChecked)
            {
                _datSignalTimeChecked = true;
                SqlCommands.CheckDatSignalTime();
            }

            InitExchangeFactory();

            // Fetches clones of every cached device.
            var devices = GetDevices(d => true);

            ExecuteCommands(devices);

            var processesForRemove = new List<ProcessManagerProcessInfo<DeviceInfo>>();
            foreach (var p in processes.FullOuterJoin(devices,
                a => a.Arguments.Id, b => b.Id, (a, b, id) => new { a, b }))
            {
                // A device without a process gets a new one, with ReadSpan as its interval.
                if (p.a == null)
                {
                    processes.Add(new ProcessManagerProcessInfo<DeviceInfo>(p.b.ReadSpan, p.b));
                }
                else
                {
                    if (p.b != null)
                    {
                        // An existing process takes the new interval and the freshly cloned
                        // device.
                        p.a.Interval = p.b.ReadSpan;
                        p.a.Arguments = p.b;
                    }
                    else
                    {
                        if (p.a != null)
                        {
                            // A process whose device no longer exists is collected here and
                            // removed after the loop.
                            processesForRemove.Add(p.a);
                        }
                    }
                }
            }

            if (processesForRemove.Count > 0)
            {
                foreach (var p in processesForRemove)
                {
                    processes.Remove(p);
                }
            }
        }

        private void ProcessManagerError(object state, ProcessManagerErrorEventArgs e)
        {
            OutDebugMessage(e.Exception);
        }

        /// <summary>
        /// Locked devices are logged and skipped. Otherwise the device is read from its last save
        /// time and config CRC, but only when the database returns both.
        /// </summary>
        private void ProcessManagerExecution(object sender, ProcessManagerExecutionEventArgs<DeviceInfo> e)
        {
            var device = e.Process.Arguments;

            if (DeviceReadLock.Factory.IsLocked(device.Id))
            {
                ServerLog.Instance.Write($"Device UN={device.UniqueId} is LOCKED!", ServerLogType.DataRead,
                    ServerLogGroup.Message, device.UniqueId);
                return;
            }

            try
            {
                if (!Busy.ContainsKey(device.Id))
                {
                    Busy.TryAdd(device.Id, device.UniqueId);
                }

                using (var reader = device.CreateReader())
                {
                    if (SqlCommands.GetLastSavetimeAndConfigCrc(device.Id, out var lastSavetime, out var configCrc))
                    {
                        reader.Read(lastSavetime, configCrc);
                    }

                    // The pause happens inside the using block, before the reader is disposed, and
                    // only when more than one process shares the parallel group.
                    if (e.ProcessesInParallelGroup > 1)
                    {
                        Wait(device);
                    }
                }
            }
            finally
            {
                if (Busy.ContainsKey(device.Id))
                {
                    Busy.TryRemove(device.Id, out long x);
                }
            }


        }
        /// <summary>
        /// Must be called after construction; the constructor only configures the manager.
        /// </summary>
        public void Start()
        {
            _processManager.Start();
        }
        private static void OutDebugMessage(Exception exc)
        {
            ServerLog.Instance.Write($"Parallel reader: {exc.Message}", ServerLogType.DataRead, ServerLogGroup.Error);
        }

        private bool IsExchangeFactoriInitialized { get; set; }

        /// <summary>
        /// The flag is set before the null check, so a missing record is not fetched again. If
        /// GetStoredData throws, the flag stays false and the next call retries.
        /// </summary>
        private void InitExchangeFactory()
        {
            try
            {
                if (!IsExchangeFactoriInitialized)
                {
                    var buff = SqlCommands.GetStoredData("EXCHANGEFACTORY");
                    IsExchangeFactoriInitialized = true;
                    if (buff == null) return;

                    ExchangeFactory.Factory = ExchangeFactory.FromByteArray(buff);
                }
            }
            catch
            {
                // ignored
            }
        }

        private bool IsCommandFactoriInitialized { get; set; }

        /// <summary>
        /// Loads the command interface once, like InitExchangeFactory. On the first call a missing
        /// record returns before Process runs. Later calls process devices with whatever Factory is
        /// current.
        /// </summary>
        private void ExecuteCommands(List<DeviceInfo> devices)
        {
            try
            {
                if (!IsCommandFactoriInitialized)
                {
                    var buff = SqlCommands.GetStoredData("COMMANDINTARFACE");
                    IsCommandFactoriInitialized = true;
                    if (buff == null) return;

                    CommandInterface.Factory = CommandInterface.FromByteArray(buff);
                }

                CommandInterface.Factory.Process(devices);
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Only devices of type CDR or GIS-DM pause for 500 ms; every other type returns at once.
        /// </summary>
        private void Wait(DeviceInfo device)
        {
            if (device == null) return;
            switch (device.Type)
            {
                case "CDR":
                case "GIS-DM":
                    System.Threading.Thread.Sleep(500);
                    break;
            }
        }

        /// <summary>
        /// Clears the context that the constructor pointed at this instance, then disposes the
        /// manager.
        /// </summary>
        public void Dispose()
        {
            ComplexSignalProcessor.Context = null;
            _processManager?.Dispose();
        }
    }
}
