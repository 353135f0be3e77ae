/*
 * Reads one device per polling cycle and pushes the results through block post-processors,
 * register post-processors, complex-signal functions and expert kernel diagnostics. Read runs
 * ReadFromOtherThread under a time limit, and that method picks a source from the device
 * attributes: a database reader, the forecast database protocol, a custom protocol handler, or a
 * Modbus master built by CreateMorbusMaster. Raw blocks from the Function73Reader, from custom
 * handlers and from monitoring reads all go through ApplyBlockProcessors. Registers then carry
 * HasChanges flags, which HandleSlaveErrors and StartDiagnostic use to decide between success,
 * disconnection and which values to diagnose. Recalculate and StartComplexSimulation replay stored
 * times or supplied results through the same diagnostic path.
 */
using JalvaRel.IO.Core;
using JalvaRel.IO.F73;
using JalvaRel.IO.Readers;
using JalvaRel.Server.ComplexSignals;
using JalvaRel.Server.CustomProtocols;
using JalvaRel.Server.DeviceLog;
using JalvaRel.Server.ExpertKernelInterop;
using JalvaRel.Server.PostProcessors;
using DRUsbNet;
using IEC61850.Common;
using MySql.Data.MySqlClient;
using Modbus.Device;
using DALNORIO.AppLevel.Data;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Vega.Connector;
using RegisterValuePair = System.Tuple<JalvaRel.Server.DB.ItemData, System.Collections.Generic.KeyValuePair<uint, double>>;
using ForecastValuePair = System.Tuple<System.Tuple<System.DateTime, double, uint>, JalvaRel.Server.DB.ItemData>;

namespace JalvaRel.Server.DB
{
    /// <summary>
    /// Holds one device, its two post-processor lists and a Function73Reader whose Result event is
    /// attached in the constructor and detached in Dispose.
    /// </summary>
    public sealed class ComplexReader : IDisposable
    {
        private readonly DeviceInfo _device;
        /// <summary>
        /// Its Result event is routed into ApplyBlockProcessors by _f73Reader_Result, so blocks it
        /// reports reach the block post-processors without the caller passing them on.
        /// </summary>
        private readonly Function73Reader _f73Reader = new Function73Reader();
        /// <summary>
        /// Block post-processors run in list order on every execution result; the public
        /// PostProcessors property returns this same list, so callers may change it between reads.
        /// </summary>
        private readonly List<IPostProcessor> _postProcessors = new List<IPostProcessor>();
        /// <summary>
        /// Register post-processors run after values are applied; the first BaseItemProcessor found
        /// here is also handed to the diagnostics as the function processor.
        /// </summary>
        private readonly List<IRegisterPostProcessor> _registerPostProcessors = new List<IRegisterPostProcessor>();
        /// <summary>
        /// Static and shared by every ComplexReader, so LastReadSuccess reports the latest
        /// successful read of any device; it starts at type initialization time.
        /// </summary>
        private static DateTime lastReadSuccess = DateTime.Now;
        public const string GENERALLOG = "general";
        /// <summary>
        /// Block type given to the single F73Block built by ReadMonitoring.
        /// </summary>
        private int _monitoringDataType = 1;
        /// <summary>
        /// Byte count requested by ReadMonitoring; at the default of zero that read is skipped even
        /// when ReadMonitoringData73 is set.
        /// </summary>
        private int _monitoringDataSize = 0;

        /// <summary>
        /// Builds a connected master for the device and hands ownership to the caller. Attribute
        /// key 11 selects the USB adapter; keys 2 and 3 select a TCP client; otherwise a serial
        /// port is built. Any failure in any branch evaluates functions, logs a Disconnected
        /// message, disposes a partly built master and rethrows.
        /// </summary>
        public static ModbusMaster CreateMorbusMaster(DeviceInfo device, bool tcp = false)
        {
            // Stays null until a factory call succeeds, so the outer catch disposes a master only
            // when one was created.
            ModbusMaster master = null;

            try
            {
                // The USB branch is checked first, so key 11 wins even when host and port keys are
                // also present.
                if (device.Attributes.ContainsKey(11))
                {
                    USBAdapter usbDevice = new USBAdapter();

                    try
                    {
                        // The master is created before the IsOpen check, so when the adapter is
                        // not open the outer catch still disposes this master.
                        master = ModbusSerialMaster.CreateRtu(usbDevice);

                        if (!usbDevice.IsOpen)
                        {
                            throw new Exception("USB adapter: Device is not connected!");
                        }

                        master.Transport.ReadTimeout = 1000; // Меньше normal response timeout.
                        master.Transport.WriteTimeout = 1000;
                    }
                    catch
                    {
                        // The adapter is released here because the outer catch disposes only the
                        // master.
                        usbDevice.Close();
                        usbDevice.TryDispose();

                        throw;
                    }
                }
                else if (device.Attributes.ContainsKey(2) && device.Attributes.ContainsKey(3))
                {
                    TcpClient tcpDevice = new TcpClient();

                    // The tcp flag can be switched on here but not off, so a caller passing true
                    // forces IP framing whatever the device type says.
                    if (!tcp && device.Type == "MODBUS TCP DEVICE")
                    {
                        tcp = true;
                    }

                    if (!tcp && device.Attributes.ContainsKey(19))
                    {
                        if (device.Attributes[19] == "MODBUS TCP")
                        {
                            tcp = true;
                        }
                    }

                    try
                    {
                        // Without IP framing the master sends RTU frames over the TCP socket.
                        if (tcp)
                        {
                            master = ModbusIpMaster.CreateIp(tcpDevice);
                        }
                        else
                        {
                            master = ModbusSerialMaster.CreateRtu(tcpDevice);
                        }

                        // Connects after the master is created; attribute 2 is the host and
                        // attribute 3 the port, so a non-numeric port throws FormatException into
                        // both catches.
                        tcpDevice.Connect(device.Attributes[2], Convert.ToInt32(device.Attributes[3]));
                        master.Transport.ReadTimeout = ServerVariables.Factory.TcpReadTimeout;
                        master.Transport.WriteTimeout = ServerVariables.Factory.TcpWriteTimeout;
                    }
                    catch
                    {
                        tcpDevice.Close();

                        throw;
                    }
                }
                else
                {
                    // Attributes 5, 6, 7, 8 and 9 give the port name, baud rate, data bits, stop
                    // bits and parity. Construction sits outside the inner try, so a missing key
                    // or bad enum name goes straight to the outer catch.
                    SerialPort serialDevice = new SerialPort(device.Attributes[5], Convert.ToInt32(device.Attributes[6]), (Parity)Enum.Parse(typeof(Parity), device.Attributes[9]), Convert.ToInt32(device.Attributes[7]), (StopBits)Enum.Parse(typeof(StopBits), device.Attributes[8]));

                    try
                    {
                        master = ModbusSerialMaster.CreateRtu(serialDevice);
                        serialDevice.Open();

                        // Serial masters get 4000 ms timeouts, while TCP masters take theirs from
                        // the factory settings.
                        master.Transport.ReadTimeout = 4000;
                        master.Transport.WriteTimeout = 4000;
                    }
                    catch
                    {
                        serialDevice.Close();

                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                // Runs for failures in all three branches: registers are flagged unusable and
                // functions recomputed before the Disconnected message is written.
                EvaluateFunctions(device);
                DeviceErrorService.AppendMessage(device.Id, DeviceErrorServiceMessageType.Disconnected, DateTime.Now);

                if (master != null)
                {
                    master.TryDispose();
                }

                // The exception reaches callers such as ReadModbusData and RestartProcedure, which
                // rely on it to stop their work.
                throw ex;
            }

            // The caller must dispose the master; ReadModbusData and RestartProcedure do so with
            // using blocks.
            return master;
        }

        public ComplexReader(DeviceInfo device)
        {
            _device = device;
            // Block results from the reader reach the post-processors only after this
            // subscription; Dispose removes it.
            _f73Reader.Result += _f73Reader_Result;
        }

        public ComplexReader(DeviceInfo device, IEnumerable<IRegisterPostProcessor> regPostProcessors, IEnumerable<IPostProcessor> PostProcessors) : this(device)
        {
            // AddRange enumerates both sequences once here and throws ArgumentNullException if
            // either is null.
            _registerPostProcessors.AddRange(regPostProcessors);
            _postProcessors.AddRange(PostProcessors);
        }

        public static DateTime LastReadSuccess => lastReadSuccess;

        public List<IPostProcessor> PostProcessors => _postProcessors;
        public List<IRegisterPostProcessor> RegisterPostProcessors => _registerPostProcessors;

        /// <summary>
        /// Does nothing unless EvaluateFunctionsOnConnectionError is set. Otherwise every register
        /// is marked not usable in functions and ComplexSignalProcessor.Check runs at the current
        /// time, so functions are recomputed while all device values are flagged unusable. Errors
        /// are logged, not thrown, because it is called from catch blocks.
        /// </summary>
        private static void EvaluateFunctions(DeviceInfo device)
        {
            try
            {
                if (!ServerVariables.Factory.EvaluateFunctionsOnConnectionError)
                {
                    return;
                }

                foreach (ItemData register in device.Registers)
                {
                    register.CanUseValueInFunction = false;
                }

                ComplexSignalProcessor.Check(device.Registers, 0, DateTime.Now, new BaseItemProcessor(), device, DateTime.Now);
            }
            catch (Exception ex)
            {
                OutDebugMessage(ex, device);
            }
        }

        /// <summary>
        /// Same steps as EvaluateFunctions but with no setting check and no catch, so exceptions
        /// from Check reach the caller.
        /// </summary>
        public static void RecalculateFunctions(DeviceInfo device)
        {
            foreach (ItemData register in device.Registers)
            {
                register.CanUseValueInFunction = false;
            }

            ComplexSignalProcessor.Check(device.Registers, 0, DateTime.Now, new BaseItemProcessor(), device, DateTime.Now);
        }

        /// <summary>
        /// Decides whether a read counts as disconnected. Case 1: some item is a monitoring
        /// register and none changed. Case 2: no monitoring register and no archive read. Anything
        /// else stamps lastReadSuccess. For example, items without monitoring registers and
        /// hasReadArchive true count as success; one changed monitoring register counts as success
        /// even with hasReadArchive false.
        /// </summary>
        public void HandleSlaveErrors(IEnumerable<ItemData> items, bool hasReadArchive)
        {
            try
            {
                // The items sequence is enumerated more than once, so a lazy query passed in is
                // evaluated again each time.
                bool gotMonitoring = items.Any(i => i.IsMonitoring);

                if (gotMonitoring)
                {
                    if (!items.Any(i => i.HasChanges))
                    {
                        EvaluateFunctions(Device);
                        DeviceErrorService.AppendMessage(Device.Id, DeviceErrorServiceMessageType.Disconnected, DateTime.Now);
                        // These exceptions are only built to label the log entry with the case
                        // that fired; they are not thrown.
                        OutDebugMessage(new Exception("HandleSlaveErrors: Case 1"), Device);
                        // Case 1 returns early, so lastReadSuccess is not updated even when
                        // hasReadArchive is true.
                        return;
                    }
                }

                if (!gotMonitoring && !hasReadArchive)
                {
                    EvaluateFunctions(Device);
                    DeviceErrorService.AppendMessage(Device.Id, DeviceErrorServiceMessageType.Disconnected, DateTime.Now);
                    OutDebugMessage(new Exception("HandleSlaveErrors: Case 2"), Device);
                }
                else
                {
                    lastReadSuccess = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                OutDebugMessage(ex, Device);
            }
        }

        /// <summary>
        /// Packs readFrom and configCrc into the tuple ReadFromOtherThread expects and runs it
        /// through TimeoutExecution.Run with a limit of MaxDeviceReadTime minutes.
        /// </summary>
        public bool Read(DateTime readFrom, int configCrc)
        {
            try
            {
                Tuple<DateTime, int> args = new Tuple<DateTime, int>(readFrom, configCrc);

                // ReadFromOtherThread logs and swallows its own exceptions, so they do not reach
                // Run.
                if (TimeoutExecution.Run(ReadFromOtherThread, args, TimeSpan.FromMinutes(ServerVariables.Factory.MaxDeviceReadTime)))
                {
                    return true;
                }

                // A false result from Run is recorded as a disconnection before returning false.
                DeviceErrorService.AppendMessage(Device.Id, DeviceErrorServiceMessageType.Disconnected, DateTime.Now);
                return false;
            }
            catch
            {
                // Exceptions from Run itself give false without a log entry.
                return false;
            }
        }

        /// <summary>
        /// Чтение данных в отдельном потоке с таймаутом
        /// </summary>
        public void ReadFromOtherThread(object state)
        {
            try
            {
                // Cached F73 blocks for the device are cleared before the read and again in the
                // finally, so blocks from one cycle are not reused in the next.
                JalvaRel.Server.PostProcessors.F73PostProcessor.ClearBlockCache(Device);
                // Any state that is not a DateTime and int tuple does nothing beyond clearing the
                // cache.
                Tuple<DateTime, int> args = state as Tuple<DateTime, int>;

                if (args != null)
                {
                    // Специальный случай - базы данных SQLServer и MySQL.
                    if (_device.Attributes.ContainsKey(23) && _device.Attributes.ContainsKey(25))
                    {
                        // Attribute 25 is parsed as an unsigned source number and attribute 23 is
                        // the connection string; when keys 23 and 24 are both present, this branch
                        // wins.
                        uint dbSource = Convert.ToUInt32(_device.Attributes[25]);
                        string connectionString = _device.Attributes[23];
                        DatabaseReaderTools readTools = new DatabaseReaderTools(Device, this, connectionString, dbSource);

                        try
                        {
                            readTools.ReadFrom(args.Item1);
                        }
                        catch (Exception ex)
                        {
                            // The Disconnected message is written under
                            // DatabaseReaderTools.StaticLock, and the exception is rethrown to the
                            // outer catch, which logs it.
                            lock (DatabaseReaderTools.StaticLock)
                            {
                                DeviceErrorService.AppendMessage(Device.Id, DeviceErrorServiceMessageType.Disconnected, DateTime.Now);
                            }

                            throw ex;
                        }
                    }
                    else if (_device.Attributes.ContainsKey(24) && _device.Attributes.ContainsKey(25))
                    {
                        // Same reader with the connection string from attribute 24, but a failure
                        // is logged instead of rethrown.
                        uint dbSource = Convert.ToUInt32(_device.Attributes[25]);
                        string connectionString = _device.Attributes[24];
                        DatabaseReaderTools readTools = new DatabaseReaderTools(Device, this, connectionString, dbSource);

                        try
                        {
                            readTools.ReadFrom(args.Item1);
                        }
                        catch (Exception ex)
                        {
                            OutDebugMessage(ex, Device);

                            // Falls back to the generic read with the same arguments only when the
                            // database connection itself failed.
                            if (!readTools.ConnectionSuccessful)
                            {
                                ReadGeneric(args.Item1, args.Item2);
                            }
                        }
                    }
                    else if (_device.Attributes.ContainsKey(19) && _device.Attributes[19] == "DATABASE")
                    {
                        // The database protocol ignores readFrom and configCrc; it works from
                        // pending forecasts of the linked device.
                        HandleDatabaseProtocol(_device);
                    }
                    else
                    {
                        ReadGeneric(args.Item1, args.Item2);
                    }
                }
            }
            catch (Exception ex)
            {
                OutDebugMessage(ex, Device);
            }
            finally
            {
                // Runs even after an exception, so no cached blocks outlive this read.
                JalvaRel.Server.PostProcessors.F73PostProcessor.ClearBlockCache(Device);
            }
        }

        /// <summary>
        /// Чтение данных (применяя к ModbusWrapper-у).
        /// </summary>
        private void ReadGeneric(DateTime readFrom, int configCrc)
        {
            // A null handler means the device has no extra protocol and is read over Modbus.
            ICustomProtocolHandler customProtocol = CustomProtocolProcessor.Factory.GetHandler(Device);

            if (customProtocol == null)// Обычный протокол.
            {
                // Only the Modbus path converts readFrom with ToDeviceTime and the device's
                // TimeOffset; custom handlers receive readFrom as given.
                ReadModbusData(readFrom.ToDeviceTime(Device.TimeOffset), configCrc);
            }
            else // Доп. протокол устройства.
            {
                HandleCustomProtocol(customProtocol, readFrom, configCrc);
            }
        }

        /// <summary>
        /// Обработка дополнительного протокола, отвечающего за сбор данных на устройстве.
        /// </summary>
        public void HandleCustomProtocol(ICustomProtocolHandler handler, DateTime readFrom, int configCrc)
        {
            // A null result does nothing. A result that did not connect logs Disconnected and
            // evaluates functions. A faulted one evaluates functions and passes the error messages
            // to DeviceConditionPostProcessor. Otherwise each measure is applied in turn.
            try
            {
                ServerLog.Instance.Write("Reading data. Device U/N: " + Device.UniqueId, ServerLogType.DataRead, ServerLogGroup.Message, Device.UniqueId);
                AddressRelatedList data = handler.ReadData(Device, readFrom, configCrc);

                if (data != null)
                {
                    if (data.HasConnected)
                    {
                        if (data.IsFaulted)
                        {
                            EvaluateFunctions(Device);
                            DeviceConditionPostProcessor.HandleDeviceConditions(Device, data.ErrorMessages);
                        }
                        else
                        {
                            // The block result of the whole read goes to the block processors
                            // once, before any measure.
                            if (data.BlockResult != null)
                            {
                                ApplyBlockProcessors(data.BlockResult);
                            }

                            // Measures run oldest first, so Savetime ends at the newest measure
                            // that carried values and diagnostics see them in time order.
                            foreach (CustomMeasure measure in data.Measures.OrderBy(m => m.Time))
                            {
                                if (measure.BlockResult != null)
                                {
                                    ApplyBlockProcessors(measure.BlockResult);
                                }

                                // Runs after this measure's block processors, so flags they set on
                                // non-diagnostic registers are cleared too; diagnostic registers
                                // keep their flags.
                                foreach (ItemData register in Device.Registers.Where(r => !r.IsDiagnostic))
                                {
                                    register.HasChanges = false;
                                }

                                // Inner join of register address to value key: registers missing
                                // from the measure keep their old value, and two registers sharing
                                // an address both receive the value.
                                foreach (RegisterValuePair couple in Device.Registers.Where(r => !r.IsDiagnostic).Join(measure.Values, a => a.Address, b => b.Key, (a, b) => new RegisterValuePair(a, b)))
                                {
                                    couple.Item1.CustomTimestamp = measure.Time;

                                    // A per-address time in measure.Times overrides the measure
                                    // time for that register.
                                    if (measure.Times.TryGetValue(couple.Item2.Key, out DateTime ct))
                                    {
                                        couple.Item1.CustomTimestamp = ct;
                                    }

                                    couple.Item1.Faulted = false;

                                    if (handler.CanConvertValue)
                                    {
                                        // Linear scaling: a raw 120 with A = 0.1 and B = -2
                                        // becomes 10.
                                        couple.Item1.Value = couple.Item2.Value * couple.Item1.A + couple.Item1.B;
                                    }
                                    else
                                    {
                                        couple.Item1.Value = couple.Item2.Value;
                                    }

                                    // Clamping needs handler permission and Min below Max; with
                                    // Min 0 and Max 100 a value of 130 becomes 100. Equal bounds,
                                    // such as both zero, fall through to ProcessMinMax.
                                    if (handler.CanLimitValue && couple.Item1.Min < couple.Item1.Max)
                                    {
                                        if (couple.Item1.Value < couple.Item1.Min)
                                        {
                                            couple.Item1.Value = couple.Item1.Min;
                                        }

                                        if (couple.Item1.Value > couple.Item1.Max)
                                        {
                                            couple.Item1.Value = couple.Item1.Max;
                                        }
                                    }
                                    else
                                    {
                                        couple.Item1.ProcessMinMax();
                                    }
                                }

                                // A measure with no values leaves Savetime unchanged.
                                if (measure.Values.Count > 0)
                                {
                                    Device.Savetime = measure.Time;
                                }

                                // The archive flag is set when either the whole result or this
                                // measure had a block result.
                                HandleSlaveErrors(Device.Registers, (data.BlockResult != null || measure.BlockResult != null));

                                if (Device.Registers.Any(r => r.HasChanges))
                                {
                                    // The state comes from the block result of the whole read, not
                                    // of the measure, and takes its time from it.
                                    ExecutionState newState = data.BlockResult == null ? new ExecutionState() { GotResult = false } :
                                        new ExecutionState() { GotResult = true, IsResultNew = true, Time = data.BlockResult.Time };

                                    // The full register list is passed as both the monitoring and
                                    // the other list, and canProcessAsync is true, so the
                                    // diagnostics run on a separate task.
                                    StartDiagnostic(newState, Device.Registers, Device.Registers, true, _registerPostProcessors.OfType<BaseItemProcessor>().FirstOrDefault());
                                }

                                // Register post-processors run once per measure, after its values
                                // are applied.
                                ApplyRegisterPostProcessors();
                            }
                        }
                    }
                    else
                    {
                        DeviceErrorService.AppendMessage(Device.Id, DeviceErrorServiceMessageType.Disconnected, DateTime.Now);
                        EvaluateFunctions(Device);
                    }
                }
            }
            catch (Exception ex)
            {
                OutDebugMessage(ex, Device);
            }
        }

        private void _f73Reader_Result(object sender, ReaderResultEventArgs e)
        {
            ApplyBlockProcessors(e.Result);
        }

        /// <summary>
        /// A processor that throws is skipped silently so the rest still run; the outer catch logs
        /// failures of the enumeration itself, such as the list being changed while it is walked.
        /// </summary>
        internal void ApplyBlockProcessors(IExecutionResult e)
        {
            try
            {
                foreach (IPostProcessor processor in _postProcessors)
                {
                    try
                    {
                        processor.Execute(e, Device);
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                OutDebugMessage(ex, Device);
            }
        }

        /// <summary>
        /// Each processor's exception is logged and the loop goes on to the next one.
        /// </summary>
        public void ApplyRegisterPostProcessors()
        {
            foreach (IRegisterPostProcessor processor in _registerPostProcessors)
            {
                try
                {
                    processor.Execute(Device, false);
                }
                catch (Exception ex)
                {
                    OutDebugMessage(ex, Device);
                }
            }
        }

        private static void OutDebugMessage(Exception exc, DeviceInfo device)
        {
            // The null-conditional calls let this run before ServerLog exists and with a null
            // device.
            ServerLog.Instance?.Write("Reader: " + exc.ToString(), ServerLogType.DataRead, ServerLogGroup.Error, device?.UniqueId);
        }

        /// <summary>
        /// Set together with a MonitoringDataSize above zero to make ReadModbusData call
        /// ReadMonitoring.
        /// </summary>
        public bool ReadMonitoringData73 { get; set; }

        public int MonitoringDataType { get => _monitoringDataType; set => _monitoringDataType = value; }
        public int MonitoringDataSize { get => _monitoringDataSize; set => _monitoringDataSize = value; }

        public DeviceInfo Device => _device;

        /// <summary>
        /// Надо ли получать сигналы и выполнять функции данного прибора.
        /// </summary>
        public bool CustomFunctionsNeeded()
        {
            // Plain Modbus device types skip the F73 reads and clock sync in ReadModbusData.
            switch (Device.Type)
            {
                case "MODBUS TCP DEVICE":
                case "MODBUS DEVICE":
                    return false;

                // Any other type, a null type included, is treated as needing custom functions.
                default: return true;
            }
        }

        /// <summary>
        /// Чтение данных прибора для ModbusWrapper-a.
        /// </summary>
        private void ReadModbusData(DateTime readFrom, int configCrc)
        {
            // Order matters: group-master skip, pause, F73 configuration then data, archive
            // registers, monitoring registers, F73 monitoring block, error check, diagnostics,
            // clock sync, post-processors, device log and exchange. The finally resumes the device
            // and disposes the transport stream.
            using (ModbusMaster master = CreateMorbusMaster(Device))
            {
                // The skip returns before the try, so no pause or resume takes place and only the
                // using block disposes the master.
                if (Device.GroupMasterLink != null && GroupMasterManager.SkipNeeded(Device, master))
                {
                    ServerLog.Instance.Write($"SKIPPING!. Device U/N: {Device.UniqueId} ({readFrom})", ServerLogType.DataRead, ServerLogGroup.Message, Device.UniqueId);
                    Device.IsSkippedByGroupMaster = true;
                    return;
                }

                try
                {
                    ServerLog.Instance.Write($"Reading data. Device U/N: {Device.UniqueId} ({readFrom})", ServerLogType.DataRead, ServerLogGroup.Message, Device.UniqueId);
                    bool customFunctions = CustomFunctionsNeeded();

                    // PauseResumeNeeded is asked again in the finally, so pause and resume stay
                    // paired as long as its answer does not change during the read.
                    if (DevicePauseEngine.Current.PauseResumeNeeded(Device))
                    {
                        DevicePauseEngine.Current.Pause(master, Device);
                    }

                    ExecutionState state = new ExecutionState();
                    // Diagnostic registers are excluded from both lists; monitoring registers are
                    // read on every cycle, the others only when a new F73 result arrives.
                    List<ItemData> monitoring = Device.Registers.Where(r => !r.IsDiagnostic && r.IsMonitoring).ToList();
                    List<ItemData> others = Device.Registers.Where(r => !r.IsDiagnostic && !r.IsMonitoring).ToList();

                    if (customFunctions)
                    {
                        // A config CRC of zero marks the first configuration read.
                        Device.IsFirstConigRead = configCrc == 0;
                        // Command 1 sends the configuration CRC; its returned state is dropped,
                        // and only the command 4 state below drives the rest of the read.
                        _f73Reader.Execute(Device.Address, new F73ExecutionCondition() { ConfigCrc = configCrc, Command73 = 1 }, master);
                        ReadSignalCase signalCase = ReadSignalCase.Conventional;
                        // Command 4 asks for data from readFrom, which ReadGeneric has already
                        // converted to device time.
                        state = _f73Reader.Execute(Device.Address, new F73ExecutionCondition() { ReadSignalCase = signalCase, Command73 = 4, From = readFrom }, master);

                        // Archive registers are read only for a new result, and only when the
                        // device has any.
                        if (state.IsResultNew && state.GotResult && others.Count > 0)
                        {
                            ServerLog.Instance.Write($"Received datasets, total size={state.DataSize} time={state.Time}", ServerLogType.DataRead, ServerLogGroup.Message, Device.UniqueId);

                            if (state.DataSize > 0)
                            {
                                // Fills the archive registers from the device; their HasChanges
                                // flags show which of them received data.
                                RegisterHelper.Read(master, Device.Address, 0, others, null, ModbusTermination.CanTerminate(Device.Type));

                                if (others.Count > 0)
                                {
                                    // When no archive register changed and a restart plugin exists
                                    // for the type, the restart runs on a background task and this
                                    // read ends; the finally still resumes and closes the stream,
                                    // but monitoring, diagnostics and post-processors are skipped.
                                    if (!others.Any(i => i.HasChanges))
                                    {
                                        if (DeviceRestartManager.RestartPlugins.ContainsKey(Device.Type))
                                        {
                                            // Плагин прибора предусматривает перезагрузку, если нет архивных ячеек.
                                            Task.Factory.StartNew(RestartProcedure);
                                            return;
                                        }
                                    }
                                }

                                // Savetime moves to the result time converted to database time.
                                Device.Savetime = state.Time.ToDbTime(Device.TimeOffset);
                            }
                            else
                            {
                                // With an empty dataset Savetime is not advanced; only the last
                                // signal time is recorded.
                                ServerLog.Instance.Write($"Corrupted datasets: time {state.Time}", ServerLogType.DataRead, ServerLogGroup.Error, Device.UniqueId);
                                SqlCommands.AppendLastSignalTime(_device.Id, state.Time.ToDbTime(Device.TimeOffset).AddMinutes(1)); // +1 мин для того, чтобы отделить опрашиваемое данное от последующего.
                            }
                        }
                    }

                    // Set before the monitoring reads, because ReadMonitoring stamps its block
                    // with this time.
                    Device.MonitorTime = DateTime.Now;

                    if (monitoring.Count > 0)
                    {
                        RegisterHelper.Read(master, Device.Address, 0, monitoring, null, ModbusTermination.CanTerminate(Device.Type));
                    }

                    if (ReadMonitoringData73 && MonitoringDataSize > 0)
                    {
                        // Both conditions must hold: ReadMonitoringData73 set and a
                        // MonitoringDataSize above zero.
                        ReadMonitoring(master);
                    }

                    // state.GotResult serves as the archive flag, so a device without custom
                    // functions is judged only on its monitoring registers.
                    HandleSlaveErrors(Device.Registers, state.GotResult);

                    // Diagnostics go to a task only when the read span exceeds 50 seconds and
                    // archive registers exist; a 60 second span with three archive registers runs
                    // async, a 30 second span runs inline.
                    StartDiagnostic(state, monitoring, others, Device.ReadSpan.TotalSeconds > 50 && others.Count > 0, _registerPostProcessors.OfType<BaseItemProcessor>().FirstOrDefault());

                    if (customFunctions)
                    {
                        // CanSyncClock takes priority, so a device with both flags only gets the
                        // device clock sync.
                        if (Device.CanSyncClock)
                        {
                            ClockSync.Current.Sync(master, Device.Address, Device.Type, Device.Id, Device.TimeOffset, false);
                        }
                        else if (Device.ClockSyncSource)
                        {
                            ClockSync.Current.SyncSystemTime(master, Device.Address, Device.Type, Device.TimeOffset == 0);
                        }
                    }

                    // Post-processors, the device log and the exchange all use this same open
                    // master, so they run before the finally closes its stream.
                    ApplyRegisterPostProcessors();
                    DeviceLogManager.ReadLogAndSave(Device, master);
                    JalvaRel.Server.Exchange.ExchangeFactory.Factory.ProcessDevice(master, Device);
                }
                finally
                {
                    if (DevicePauseEngine.Current.PauseResumeNeeded(Device))
                    {
                        DevicePauseEngine.Current.Resume(master, Device);
                    }

                    // Transport and stream are checked for null, and the stream is disposed
                    // explicitly besides the master disposal done by the using block.
                    if (master.Transport != null && master.Transport.StreamResource != null)
                    {
                        master.Transport.StreamResource.TryDispose();
                    }
                }
            }
        }

        /// <summary>
        /// Runs on a background task after a read without archive data: it waits the plugin's
        /// Delay, opens a new master and calls the plugin's Restart. Errors, including those from
        /// CreateMorbusMaster, are logged here.
        /// </summary>
        private void RestartProcedure()
        {
            try
            {
                if (DeviceRestartManager.RestartPlugins.TryGetValue(Device.Type, out IDeviceRestart plugin))
                {
                    ServerLog.Instance.Write($"No archive registers received, restarting...", ServerLogType.DataRead, ServerLogGroup.Error, Device.UniqueId);

                    if (plugin.Delay > 0)
                    {
                        Thread.Sleep(plugin.Delay);
                    }

                    using (ModbusMaster master = CreateMorbusMaster(Device))
                    {
                        plugin.Restart(Device, master);
                        ServerLog.Instance.Write($"Restarted, U/N: {Device.UniqueId}", ServerLogType.DataRead, ServerLogGroup.Message, Device.UniqueId);
                    }
                }
            }
            catch (Exception ex)
            {
                ServerLog.Instance.Write($"Restart error: {ex.ToString()}", ServerLogType.DataRead, ServerLogGroup.Error, Device.UniqueId);
            }
        }

        private void ReadMonitoring(ModbusMaster master)
        {
            try
            {
                // Requests MonitoringDataSize bytes with a custom F73 command; a null buffer means
                // nothing is processed.
                byte[] buffer = Function73Reader.CustomCommand(Device.Address, master, 0, 0, (uint)MonitoringDataSize, 32864, null);

                if (buffer != null)
                {
                    // The buffer becomes one block of MonitoringDataType stamped with MonitorTime
                    // and goes through the same block processors as archive data.
                    Function73ResultBlocks result = new Function73ResultBlocks() { Time = Device.MonitorTime };
                    result.Blocks.Add(new F73Block(buffer, MonitoringDataType, false));
                    ApplyBlockProcessors(result);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Does nothing unless the expert kernel is enabled. A new result sends the changed archive
        /// registers followed by the changed monitoring ones; otherwise only the changed monitoring
        /// registers go, and gotResult is true only when the device has no archive registers.
        /// Errors are logged.
        /// </summary>
        public void StartDiagnostic(ExecutionState state, List<ItemData> monitoring, List<ItemData> others, bool canProcessAsync = true, BaseItemProcessor funcProcessor = null)
        {
            try
            {
                if (ExpertKernelWrapper.Factory.IsEnabled)
                {
                    IEnumerable<ItemData> data = null;
                    bool gotResult = false;

                    if (state.GotResult && state.IsResultNew)
                    {
                        gotResult = true;
                        // The query is lazy; Any and ToList below evaluate it at call time, before
                        // any task starts.
                        data = others.Where(i => i.HasChanges).Concat(monitoring.Where(i => i.HasChanges));
                    }
                    else
                    {
                        gotResult = others.Count == 0;
                        data = monitoring.Where(i => i.HasChanges);
                    }

                    // Nothing is dispatched when no register changed.
                    if (data != null && data.Any())
                    {
                        // OfType drops registers that do not implement ISignalValueAddress, and
                        // ToList fixes the register set before a task may run.
                        Tuple<List<JalvaRel.Data.ISignalValueAddress>, DeviceInfo, bool, BaseItemProcessor> args =
                            new Tuple<List<JalvaRel.Data.ISignalValueAddress>, DeviceInfo, bool, BaseItemProcessor>(data.OfType<JalvaRel.Data.ISignalValueAddress>().ToList(), Device, gotResult, funcProcessor);

                        if (canProcessAsync)
                        {
                            // The task is not awaited; StartDiagnosticAsync logs its own errors.
                            Task.Factory.StartNew(StartDiagnosticAsync, args);
                        }
                        else
                        {
                            StartDiagnosticAsync(args);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                OutDebugMessage(ex, Device);
            }
        }

        /// <summary>
        /// IsEnabled is checked again because the setting may change before a queued task runs, and
        /// Savetime is read only now, not when the task was queued.
        /// </summary>
        private static void StartDiagnosticAsync(object state)
        {
            Tuple<List<JalvaRel.Data.ISignalValueAddress>, DeviceInfo, bool, BaseItemProcessor> args = state as Tuple<List<JalvaRel.Data.ISignalValueAddress>, DeviceInfo, bool, BaseItemProcessor>;

            if (args != null)
            {
                try
                {
                    if (args == null || !ExpertKernelWrapper.Factory.IsEnabled)
                    {
                        return;
                    }

                    ExpertKernelWrapper.Factory.ProcessFlow(args.Item1, args.Item2, args.Item2.Savetime, true, args.Item3, args.Item4);
                }
                catch (Exception ex)
                {
                    OutDebugMessage(ex, args.Item2);
                }
            }
        }

        /// <summary>
        /// Only detaches the reader event; the post-processors and the device are left alone.
        /// </summary>
        public void Dispose()
        {
            _f73Reader.Result -= _f73Reader_Result;
        }

        #region Функции и методы для работы с БД протоколом.

        /// <summary>
        /// Finds the linked forecast device and does nothing if there is none. For each forecast
        /// time it clears the device values, loads online values of the linked source by address,
        /// runs diagnostics inline and then moves and finishes the forecasts of that time.
        /// </summary>
        private void HandleDatabaseProtocol(DeviceInfo sourceDevice)
        {
            try
            {
                LinkDevice forecastDevice = DatabaseProtol.GetSourceDevice(sourceDevice);

                if (forecastDevice == null)
                {
                    return;
                }

                // Locks the linked device object, so readers sharing it handle its forecasts one
                // at a time.
                lock (forecastDevice)
                {
                    // GroupBy keeps keys in order of first appearance, so times are handled in the
                    // order the forecast info returns them, not sorted.
                    foreach (IGrouping<DateTime, ForecastInfo> group in DatabaseProtol.GetForecastInfo(forecastDevice).GroupBy(f => f.Time))
                    {
                        try
                        {
                            DateTime time = group.Key;
                            // Values are dropped first so a register with no online value does not
                            // carry a value from the previous time.
                            sourceDevice.DropValues();
                            sourceDevice.Savetime = time;
                            sourceDevice.MonitorTime = time;

                            // Получаем данные прогноза.
                            foreach (ForecastValuePair couple in SqlCommands.GetAllOnlineValuesByDevice(forecastDevice.IDSource).Join(sourceDevice.Registers, a => a.Item3, b => b.Address, (a, b) => new ForecastValuePair(a, b)))
                            {
                                // Item3 of the online value is matched to the register address and
                                // Item2 gives the value; the same values are queried again for
                                // each time group.
                                couple.Item2.Forecast = true;
                                couple.Item2.Value = couple.Item1.Item2;
                                couple.Item2.CustomTimestamp = time;
                            }

                            // Выполняем диагностические функции и работаем дальше...
                            ExecutionState state = new ExecutionState() { GotResult = true, IsResultNew = true, Time = time };
                            // Runs inline because the forecasts below are finished only after the
                            // diagnostics for that time.
                            StartDiagnostic(state, sourceDevice.Registers.Where(r => r.IsMonitoring).ToList(), sourceDevice.Registers.Where(r => !r.IsMonitoring).ToList(),
                                false, _registerPostProcessors.OfType<BaseItemProcessor>().FirstOrDefault());

                            foreach (ForecastInfo info in group)
                            {
                                // An exception in any step skips the remaining forecasts of this
                                // time, which stay unfinished; the next time group is still
                                // handled.
                                DatabaseProtol.MoveForecastResult(info, forecastDevice);
                                DatabaseProtol.FinishForecast(info.ID);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors outside the per-time loop, such as a failing forecast device lookup, are
                // logged without a device id.
                ServerLog.Instance.Write(ex.ToString(), ServerLogType.DataRead, ServerLogGroup.Error);
            }
        }

        #endregion

        #region Функции и методы для пересчета для прибора.

        /// <summary>
        /// Пересчет значений для прибора.
        /// </summary>
        /// <param name="valueResolve">Разрешить использование значений / актуализировать данные в памяти / перезаписать БД. Если NULL - применяется FlushValues.</param>
        public void Recalculate(IEnumerable<DateTime> time, Action<double> progressCallback, Func<DeviceInfo, DateTime, bool> valueResolve, ref bool isAborted, bool saveValues = false)
        {
            // The time sequence is enumerated twice, once here and once for sorting; an empty
            // sequence makes no callback.
            double count = time.Count();
            int num = 0;
            // One processor is shared by all times, so state it keeps carries over from one time
            // to the next.
            BaseItemProcessor processor = new BaseItemProcessor();

            foreach (DateTime t in time.OrderBy(j => j))
            {
                // Checked before each time; an abort returns at once without a final callback.
                if (isAborted)
                {
                    return;
                }

                RecalculateOneTime(t, valueResolve, processor, saveValues);
                num += 1;

                if (progressCallback != null)
                {
                    // The int counter is divided by a double, so with four times the callback gets
                    // 25, 50, 75 and 100.
                    double percent = (num / count) * 100;
                    progressCallback(percent);
                }
            }
        }

        /// <summary>
        /// Replays one stored time through diagnostics. Without a resolver every register is
        /// flagged usable and changed. With one, a false answer skips the time. Exceptions are
        /// swallowed so one bad time does not stop Recalculate.
        /// </summary>
        public void RecalculateOneTime(DateTime t, Func<DeviceInfo, DateTime, bool> valueResolve, BaseItemProcessor funcProcessor, bool saveValues = false)
        {
            try
            {
                // Without a resolver GotResult is forced true, because every register gets flagged
                // as changed.
                ExecutionState state = new ExecutionState() { GotResult = false };

                if (valueResolve == null)
                {
                    state.GotResult = true;
                }

                if (valueResolve == null)
                {
                    foreach (ItemData register in Device.Registers)
                    {
                        register.CanUseValueInFunction = true;
                        register.HasChanges = true;
                    }
                }
                else if (!valueResolve(Device, t))
                {
                    return;
                }

                Device.Savetime = t;

                // Diagnostic registers count here, unlike in ReadModbusData; a changed
                // non-monitoring register makes this a new result.
                if (Device.Registers.Any(r => r.HasChanges && !r.IsMonitoring))
                {
                    state.IsResultNew = true;
                    state.GotResult = true;
                }

                // Диагностические функции.
                StartDiagnostic(
                    state,
                    Device.Registers.Where(r => r.IsMonitoring).ToList(),
                    Device.Registers.Where(r => !r.IsMonitoring).ToList(),
                    false,
                    null
                );

                if (saveValues)
                {
                    // Only here are functions evaluated, at time t, with the shared processor from
                    // Recalculate.
                    ComplexSignalProcessor.Check(Device.Registers, 0, t, funcProcessor, Device, t);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Start complex function simulation for test.
        /// </summary>
        public void StartComplexSimulation(DateTime time, IExecutionResult result)
        {
            // A supplied result first goes through the block processors, as a real read would.
            if (result != null)
            {
                ApplyBlockProcessors(result);
            }

            // Unlike the reads, this sets no Disconnected message and does not reset HasChanges,
            // so flags left from earlier work also reach the diagnostics.
            ExecutionState state = new ExecutionState() { GotResult = true, IsResultNew = true, Time = time };
            List<ItemData> monitoring = Device.Registers.Where(r => !r.IsDiagnostic && r.IsMonitoring).ToList();
            List<ItemData> others = Device.Registers.Where(r => !r.IsDiagnostic && !r.IsMonitoring).ToList();
            Device.MonitorTime = time;
            Device.Savetime = time;
            // Runs the diagnostics inline so the register post-processors below see their effects.
            StartDiagnostic(state, monitoring, others, false, _registerPostProcessors.OfType<BaseItemProcessor>().FirstOrDefault());
            ApplyRegisterPostProcessors();
        }

        #endregion
    }
}
