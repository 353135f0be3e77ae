/*
 * Reads one device per call and feeds the values through functions, the expert diagnostic and the
 * post-processors. Read runs ReadFromOtherThread under a time limit, and that method picks one
 * path: a database read through DatabaseReaderTools, the forecast database protocol, a custom
 * protocol handler, or a Modbus session from CreateMorbusMaster. The Modbus and custom-protocol
 * paths write register values and Savetime on the shared DeviceInfo. They then call
 * HandleSlaveErrors, StartDiagnostic and the block and register post-processors. The
 * Function73Reader Result event is hooked in the constructor and unhooked in Dispose, so its block
 * results reach ApplyBlockProcessors; Recalculate and StartComplexSimulation reuse the same
 * diagnostic step for past times or supplied results.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Modbus.IO;
using JalvaRel.IO.Core;
using Modbus.Device;
using JalvaRel.IO.F73;
using JalvaRel.Server.ExpertKernelInterop;
using JalvaRel.Data;
using JalvaRel.Server.PostProcessors;
using JalvaRel.IO.Devices;
using JalvaRel.Server.ComplexSignals;
using JalvaRel.Server.CustomProtocols;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Threading;
using JalvaRel.Server.Exchange;

namespace JalvaRel.Server.DB
{
	/// <summary>
	/// Линия на основе комплексного контроллера (сервера)
	/// </summary>
	public sealed class ComplexReader : IDisposable
	{
		public const string GENERALLOG = "general";

		/// <summary>
		/// Shared by every reader instance. It starts at class load time and moves forward only
		/// when HandleSlaveErrors decides a read produced data.
		/// </summary>
		private static DateTime lastReadSuccess = DateTime.Now;

		public static DateTime LastReadSuccess
		{
			get { return ComplexReader.lastReadSuccess; }
		}

		private readonly DeviceInfo _device;

		/// <summary>
		/// Because Result is subscribed in the constructor, blocks this reader raises during any
		/// Execute call, including the config command whose return value is ignored, pass through
		/// ApplyBlockProcessors.
		/// </summary>
		private readonly Function73Reader _f73Reader = new Function73Reader();
		private readonly List<IPostProcessor> _postProcessors = new List<IPostProcessor>();
		private readonly List<IRegisterPostProcessor> _registerPostProcessors = new List<IRegisterPostProcessor>();

		/// <summary>
		/// Only ReadModbusData passes this flag to the register post-processors; every other path
		/// passes false and runs them inline.
		/// </summary>
		private bool _canRunPostProcessorsAsync = true;

		/// <summary>
		/// Block type given to F73Block in ReadMonitoring; it defaults to 1.
		/// </summary>
		private int _monitoringDataType = 1;
		/// <summary>
		/// Byte count requested by ReadMonitoring; the monitoring block read is skipped unless this
		/// is above zero.
		/// </summary>
		private int _monitoringDataSize;

		/// <summary>
		/// Attribute 11 selects the USB adapter, attributes 2 and 3 together select a TCP socket
		/// (host and port for Connect), and anything else builds a serial port. On any failure it
		/// runs error-mode functions, records a Disconnected message, disposes the partial master
		/// and rethrows; on success the caller owns and disposes the master.
		/// </summary>
		public static ModbusMaster CreateMorbusMaster(DeviceInfo device, bool tcp = false)
		{
			ModbusMaster master = null;
			try
			{
				//USB
				if (device.Attributes.ContainsKey(11))
				{
					// If master creation fails or the adapter reports it is not open, the catch
					// below closes and disposes the adapter before rethrowing.
					var adapter = UsbAdapterManager.Activate();
					try
					{
						master = ModbusSerialMaster.CreateRtu(adapter);
						if (!adapter.IsOpen)
						{
							throw new Exception("USB adapter: Device is not connected!");
						}

						// USB uses fixed 1000 ms timeouts, the serial branch uses 4000 ms, and TCP
						// takes its timeouts from the factory settings.
						master.Transport.ReadTimeout = 1000;
						master.Transport.WriteTimeout = 1000;
					}
					catch
					{
						adapter.Close();
						adapter.TryDispose();
						throw;
					}
				}
				//TCP / IP
				else if (device.Attributes.ContainsKey(2) && device.Attributes.ContainsKey(3))
				{
					var tcpClient = new System.Net.Sockets.TcpClient();

					// tcp true means Modbus TCP framing; otherwise RTU frames are sent over the
					// socket stream. It can come from the caller, the device type or attribute 19.
					if (!tcp && device.Type == "MODBUS TCP DEVICE")
					{
						tcp = true;
					}

					if (!tcp && device.Attributes.ContainsKey(19) && device.Attributes[19] == "MODBUS TCP")
					{
						tcp = true;
					}

					try
					{
						if (tcp) master = ModbusIpMaster.CreateIp(tcpClient);
						else master = ModbusSerialMaster.CreateRtu(tcpClient);

						// The master is built around the still-unconnected client; if Connect
						// throws, the catch closes the client.
						tcpClient.Connect(device.Attributes[2], Convert.ToInt32(device.Attributes[3]));

						master.Transport.ReadTimeout = ServerVariables.Factory.TcpReadTimeout;
						master.Transport.WriteTimeout = ServerVariables.Factory.TcpWriteTimeout;
					}
					catch
					{
						tcpClient.Close();
						throw;
					}
				}
				//COM
				else
				{
					// Attributes 5, 6, 9, 7 and 8 fill the SerialPort port name, baud rate,
					// parity, data bits and stop bits. Parity and stop bits are parsed by enum
					// name, for example "None" or "One", so an unknown name throws and takes the
					// error path.
					var port = new System.IO.Ports.SerialPort(
						device.Attributes[5],
						Convert.ToInt32(device.Attributes[6]),
						(System.IO.Ports.Parity)Enum.Parse(typeof(System.IO.Ports.Parity), device.Attributes[9]),
						Convert.ToInt32(device.Attributes[7]),
						(System.IO.Ports.StopBits)Enum.Parse(typeof(System.IO.Ports.StopBits), device.Attributes[8])
						);

					try
					{
						master = ModbusSerialMaster.CreateRtu(port);
						port.Open();

						master.Transport.ReadTimeout = 4000;
						master.Transport.WriteTimeout = 4000;
					}
					catch
					{
						port.Close();
						throw;
					}
				}

				return master;
			}
			catch (Exception exc)
			{
				// Runs before the rethrow, so every failed connection attempt also recalculates
				// functions (if enabled) and logs the device as disconnected.
				EvaluateFunctions(device);

				DeviceErrorService.AppendMessage(device.Id, DeviceErrorServiceMessageType.Disconnected, DateTime.Now);

				if (master != null) master.TryDispose();

				throw exc;
			}
		}

		/// <summary>
		/// Finds the linked device and, while holding a lock on it, handles the pending forecasts
		/// one time group at a time: it loads the source's online values into registers, marks them
		/// as forecast, runs the diagnostic inline, then moves and finishes each forecast. A
		/// failure inside one group goes only to Debug output, and the later groups still run.
		/// </summary>
		private void HandleDatabaseProtocol(DeviceInfo sourceDevice)
		{
			try
			{
				LinkDevice destinationDevice = DatabaseProtol.GetSourceDevice(sourceDevice);

				if (destinationDevice == null)
				{
					return;
				}
				// Threads that lock the same returned object handle its forecasts one at a time.
				lock(destinationDevice)
				{
					// application of data
					foreach (var group in DatabaseProtol.GetForecastInfo(destinationDevice).GroupBy(f => f.Time))
					{
						try
						{
							var time = group.Key;

							// prepare flow data and calculate functions
							sourceDevice.DropValues();
							sourceDevice.Savetime = time;
							sourceDevice.MonitorTime = time;

							// Values are matched to registers by Item3 against Address. A value
							// with no matching register is ignored.
							foreach (var item in SqlCommands.GetAllOnlineValuesByDevice(destinationDevice.IDSource).Join(sourceDevice.Registers, a => a.Item3, b => b.Address, (a, b) => new { Value = a, Signal = b }))
							{
								item.Signal.Forecast = true;
								item.Signal.Value = item.Value.Item2;
								item.Signal.CustomTimestamp = time;
							}

							// GotResult and IsResultNew both true make StartDiagnostic send
							// changed archive and monitoring signals and skip the bad-channel
							// check.
							ExecutionState state = new ExecutionState() { GotResult = true, IsResultNew = true, Time = time };

							// first send diagnostics to expert system
							StartDiagnostic(
								state,
								sourceDevice.Registers.Where(r => r.IsMonitoring).ToList(),
								sourceDevice.Registers.Where(r => !r.IsMonitoring).ToList(),
								false,
								funcProcessor: _registerPostProcessors.OfType<BaseItemProcessor>().FirstOrDefault()
								);

							// then save values to DB
							foreach (var forecast in group)
							{
								// StartDiagnostic catches its own exceptions, and on this
								// synchronous path so does StartDiagnosticAsync, so forecasts are
								// moved and finished even when the diagnosis failed.
								DatabaseProtol.MoveForecastResult(forecast, destinationDevice);
								DatabaseProtol.FinishForecast(forecast.ID);
							}
						}
						catch (Exception ex)
						{
							Debug.WriteLine(ex.ToString());
						}
					}
				}

                
			}
			catch (Exception exc)
			{
				ServerLog.Instance.Write(exc.ToString(),
					ServerLogType.DataRead,
					ServerLogGroup.Error);
			}
		}

		/// <summary>
		/// Times are processed in ascending order whatever order they arrive in. isAborted is
		/// checked before each time, so a caller setting the referenced variable stops the loop
		/// before the next time. Progress is counter / total * 100, for example 3 of 12 gives 25.
		/// With no times the loop never runs, so the zero total is never divided by.
		/// </summary>
		public void Recalculate(IEnumerable<DateTime> time, Action<double> progressCallback, Func<DeviceInfo, DateTime, bool> valueResolve, ref bool isAborted, bool saveValues = false)
		{
			double maxvalue = time.Count();
			int counter = 0;

			// One function processor is shared by every time in the run and is used only when
			// saveValues is set.
			BaseItemProcessor funcProcessor = new BaseItemProcessor();

			foreach (DateTime t in time.OrderBy(j => j))
			{
				if (isAborted)
				{
					return;
				}
				RecalculateOneTime(t, valueResolve, funcProcessor, saveValues);
				counter++;

				if (progressCallback != null)
				{
					double percent = (((double)counter) / maxvalue) * 100;
					progressCallback(percent);
				}
			}
		}

		/// <summary>
		/// With no resolver, every register is marked usable and changed and GotResult starts true.
		/// Otherwise the resolver loads values for the device at t, and a false return skips that
		/// time. The diagnostic runs inline without a function processor. Every exception is
		/// swallowed, so one bad time does not stop Recalculate.
		/// </summary>
		public void RecalculateOneTime(DateTime t, Func<DeviceInfo, DateTime, bool> valueResolve, BaseItemProcessor funcProcessor, bool saveValues = false)
		{
			try
			{
				ExecutionState state = new ExecutionState() { GotResult = false };

				if (valueResolve == null) 
                {
                    state.GotResult = true;
                }

				if (valueResolve == null)
				{
					foreach (var item in this.Device.Registers)
					{
						item.CanUseValueInFunction = true;
						item.HasChanges = true;
					}
				}
				else
				{
					if (!valueResolve(this.Device, t))
					{
						return;
					}
				}

				this.Device.Savetime = t;

				// check if W/O monitoring of history
				if (this.Device.Registers.Any(r => r.HasChanges && !r.IsMonitoring))
				{
					state.IsResultNew = true;
					state.GotResult = true;
				}

				// start diagnostic
				StartDiagnostic(
					state,
					this.Device.Registers.Where(r => r.IsMonitoring).ToList(),
					this.Device.Registers.Where(r => !r.IsMonitoring).ToList(),
					false,
					funcProcessor: null
					);

				if (saveValues)
				{
					// Functions are checked with t as both timestamps, so saved values land at the
					// recalculated time rather than now.
					ComplexSignalProcessor.Check(Device.Registers, 0, t, funcProcessor, Device.Type, t);
				}
			}
			catch
			{
				// nothing
			}
		}

		/// <summary>
		/// The supplied result goes through the block post-processors before the diagnostic step.
		/// Diagnostic registers are excluded from both lists. Both MonitorTime and Savetime are set
		/// to the given time, and the diagnostic and register post-processors both run inline.
		/// </summary>
		public void StartComplexSimulation(DateTime time, IExecutionResult result)
		{
			if (result != null)
			{
				ApplyBlockProcessors(result);
			}

			ExecutionState state = new ExecutionState() { GotResult = true, IsResultNew = true, Time = time };

			var monitorItems = this.Device.Registers.Where(r => !r.IsDiagnostic && r.IsMonitoring).ToList();
			var archiveItems = this.Device.Registers.Where(r => !r.IsDiagnostic && !r.IsMonitoring).ToList();

			Device.MonitorTime = time;
			Device.Savetime = time;

			StartDiagnostic(state, monitorItems, archiveItems, false, _registerPostProcessors.OfType<BaseItemProcessor>().FirstOrDefault());

			ApplyRegisterPostProcessors(false);
		}

		public ComplexReader(DeviceInfo device)
		{
			this._device = device;
			// Dispose removes this handler again; delegates compare by target and method, so a new
			// delegate instance matches the one added here.
			this._f73Reader.Result += new ReaderResultEventHandler(_f73Reader_Result);
		}

		/// <summary>
		/// Items are added to this reader's own lists, which the PostProcessors and
		/// RegisterPostProcessors properties expose for later changes.
		/// </summary>
		public ComplexReader(DeviceInfo device, IEnumerable<IRegisterPostProcessor> regPostProcessors, IEnumerable<IPostProcessor> PostProcessors)
			: this(device)
		{
			this._registerPostProcessors.AddRange(regPostProcessors);
			this._postProcessors.AddRange(PostProcessors);
		}

		public List<IPostProcessor> PostProcessors
		{
			get { return this._postProcessors; }
		}

		public List<IRegisterPostProcessor> RegisterPostProcessors
		{
			get { return this._registerPostProcessors; }
		}

		/// <summary>
		/// Does nothing unless the factory enables function evaluation on connection errors. It
		/// marks every register unusable in functions and then checks functions at the current
		/// time. Errors are logged, not thrown, so the disconnect handling that follows in callers
		/// still runs.
		/// </summary>
		private static void EvaluateFunctions(DeviceInfo device)
		{
			try
			{
				if (!ServerVariables.Factory.EvaluateFunctionsOnConnectionError)
				{
					return;
				}

				foreach (var item in device.Registers)
				{
					item.CanUseValueInFunction = false;
				}

				ComplexSignalProcessor.Check(device.Registers, 0, DateTime.Now, new BaseItemProcessor(), device.Type, DateTime.Now);
			}
			catch (Exception exc)
			{
				OutDebugMessage(exc, device);
			}
		}
		/// <summary>
		/// Same evaluation as EvaluateFunctions, but it ignores the factory switch and lets
		/// exceptions reach the caller.
		/// </summary>
		public static void RecalculateFunctions(DeviceInfo device)
		{
			foreach (var item in device.Registers)
			{
				item.CanUseValueInFunction = false;
			}

			ComplexSignalProcessor.Check(device.Registers, 0, DateTime.Now, new BaseItemProcessor(), device.Type, DateTime.Now);
		}

		/// <summary>
		/// Case 1: monitoring items exist but no item at all has changes. Case 2: there are no
		/// monitoring items and no archive was read. Both cases run error-mode functions, record
		/// Disconnected and log. Any other outcome counts as success and stamps lastReadSuccess;
		/// for example, one changed monitoring item is enough whatever hasReadArchive says.
		/// </summary>
		public void HandleSlaveErrors(IEnumerable<ItemData> items, bool hasReadArchive)
		{
			try
			{
				bool hasMonitoringData = items.Any(i => i.IsMonitoring);
				if (hasMonitoringData)
				{
					if (!items.Any(i => i.HasChanges))
					{
						EvaluateFunctions(this.Device);
						DeviceErrorService.AppendMessage(this.Device.Id, DeviceErrorServiceMessageType.Disconnected, DateTime.Now);
						OutDebugMessage(new Exception("HandleSlaveErrors: Case 1"), this.Device);
						return;
					}
				}

				if (!hasMonitoringData && !hasReadArchive)
				{
					EvaluateFunctions(this.Device);
					DeviceErrorService.AppendMessage(this.Device.Id, DeviceErrorServiceMessageType.Disconnected, DateTime.Now);
					OutDebugMessage(new Exception("HandleSlaveErrors: Case 2"), this.Device);
				}
				else
				{
					lastReadSuccess = DateTime.Now;
				}
			}
			catch (Exception exc)
			{
				OutDebugMessage(exc, this.Device);
			}
		}

		/// <summary>
		/// Платформенно-независимый метод чтения данных
		/// </summary>
		/// <returns></returns>
		public bool Read(DateTime readFrom, int configCrc)
		{
			// The read runs with a limit of MaxDeviceReadTime minutes. True means it finished in
			// time; a timeout records Disconnected and returns false, and any other exception also
			// returns false.
			try
			{
				// run reading procecure
				if (TimeoutExecution.Run(
					new WaitCallback(ReadFromOtherThread),
					new Tuple<DateTime, int>(readFrom, configCrc),
					TimeSpan.FromMinutes(ServerVariables.Factory.MaxDeviceReadTime)))
				{
					// normal execution
					return true;
				}
				else
				{
					// device skipped by timeout
					DeviceErrorService.AppendMessage(this.Device.Id, DeviceErrorServiceMessageType.Disconnected, DateTime.Now);
					return false;
				}
			}
			catch
			{
				// device skipped by unknown error
				return false;
			}
		}

		/// <summary>
		/// Задает параметры чтения линии на основе комплексного контроллера 
		/// и запускает регистрацию значений
		/// </summary>
		public void ReadFromOtherThread(Object state)
		{
			// State that is not a DateTime/int tuple does nothing. Attributes 23 and 25 take
			// priority over 24 and 25, then attribute 19 set to "DATABASE" selects the forecast
			// protocol, and everything else goes to ReadGeneric.
			try
			{
				Tuple<DateTime, int> readDetails = state as Tuple<DateTime, int>;
				if (readDetails != null)
				{
					if (_device.Attributes.ContainsKey(23) && _device.Attributes.ContainsKey(25))
					{
						uint archiveInterval = Convert.ToUInt32(_device.Attributes[25]);
						string destinationConnectionString = _device.Attributes[23];

						DatabaseReaderTools dbReader = new DatabaseReaderTools(this.Device, this, destinationConnectionString, archiveInterval);

						try
						{
							dbReader.ReadFrom(readDetails.Item1);
						}
						catch (Exception exc)
						{
							lock (DatabaseReaderTools.StaticLock)
							{
								DeviceErrorService.AppendMessage(this.Device.Id, DeviceErrorServiceMessageType.Disconnected, DateTime.Now);
							}
							// The rethrown exception is caught and logged by the outer catch of
							// this method, so Read still sees normal completion.
							throw exc;
						}
					}
					else if (_device.Attributes.ContainsKey(24) && _device.Attributes.ContainsKey(25))
					{
						uint archiveInterval = Convert.ToUInt32(_device.Attributes[25]);
						string destinationConnectionString = _device.Attributes[24];

						DatabaseReaderTools dbReader = new DatabaseReaderTools(this.Device, this, destinationConnectionString, archiveInterval);

						try
						{
							dbReader.ReadFrom(readDetails.Item1);
						}
						catch (Exception exc)
						{
							OutDebugMessage(exc, this.Device);
							// The fallback to the device's own protocol happens only when the
							// database connection itself failed, not when a later step did.
							if (!dbReader.ConnectionSuccessful)
							{
								// if database connection is unsuccessful
								// read data from linked modbus slave
								ReadGeneric(readDetails.Item1, readDetails.Item2);
							}
						}
					}
					else if (_device.Attributes.ContainsKey(19) && _device.Attributes[19] == "DATABASE")
					{
						HandleDatabaseProtocol(_device);
					}
					else
					{
						ReadGeneric(readDetails.Item1, readDetails.Item2);
					}
				}
			}
			catch (Exception exc)
			{
				OutDebugMessage(exc, this.Device);
			}
		}

		private void ReadGeneric(DateTime readFrom, int configCrc)
		{
			// With no custom handler, Modbus is read with readFrom shifted into device time by the
			// device's offset; the custom handler gets the unshifted time.
			var handler = CustomProtocolProcessor.Factory.GetHandler(Device);
			if (handler == null)
			{
				ReadModbusData(readFrom.ToDeviceTime(Device.TimeOffset), configCrc);
			}
			else
			{
				HandleCustomProtocol(handler, readFrom, configCrc);
			}
		}

		/// <summary>
		/// Обработка данных парсером
		/// </summary>
		public void HandleCustomProtocol(ICustomProtocolHandler handler, DateTime readFrom, int configCrc)
		{
			try
			{
				// There are four outcomes: a null list does nothing; not connected records
				// Disconnected and evaluates functions; connected but faulted evaluates functions
				// and passes the error messages to device conditions; otherwise the measures are
				// applied oldest first.
				AddressRelatedList list = handler.ReadData(Device, readFrom, configCrc);
				if (list != null)
				{
					if (list.HasConnected)
					{
						if (list.IsFaulted)
						{
							EvaluateFunctions(Device);
							DeviceConditionPostProcessor.HandleDeviceConditions(Device, list.ErrorMessages);
						}
						else
						{
							// data accepted
							if (list.BlockResult != null)
							{
								ApplyBlockProcessors(list.BlockResult);
							}

							foreach (CustomMeasure measure in list.Measures.OrderBy(m => m.Time))
							{
								if (measure.BlockResult != null)
								{
									ApplyBlockProcessors(measure.BlockResult);
								}

								// Clearing the flags before each measure means the HasChanges
								// checks below reflect only what changed while this measure was
								// applied.
								foreach (ItemData i in this.Device.Registers.Where(r => !r.IsDiagnostic))
								{
									i.HasChanges = false;
								}

								foreach (var pair in Device.Registers.Where(r => !r.IsDiagnostic).Join(measure.Values, a => a.Address, b => b.Key, (a, b) => new { Item = a, Value = b }))
								{
									pair.Item.CustomTimestamp = measure.Time;
									pair.Item.Faulted = false;
									if (handler.CanConvertValue)
									{
										// Raw values are scaled linearly, for example raw 10 with
										// A 0.5 and B 2 gives 7.
										pair.Item.Value = pair.Value.Value * pair.Item.A + pair.Item.B;
									}
									else
									{
										pair.Item.Value = pair.Value.Value;
									}
								}

								// An empty measure leaves Savetime at its previous value.
								if (measure.Values.Count > 0)
								{
									Device.Savetime = measure.Time;
								}

								// The archive counts as read when either the list or this measure
								// carried a block result.
								HandleSlaveErrors(Device.Registers, list.BlockResult != null || measure.BlockResult != null);

								if (Device.Registers.Any(r => r.HasChanges))
								{
									// Only a block result on the list itself makes the archive
									// result new; a block result on the measure alone leaves
									// GotResult false. All registers, including diagnostic ones,
									// are passed as both lists.
									ExecutionState state = new ExecutionState();
									state.GotResult = false;
									if (list.BlockResult != null)
									{
										state = new ExecutionState();
										state.GotResult = true;
										state.IsResultNew = true;
										state.Time = list.BlockResult.Time;
									}
									StartDiagnostic(state, this.Device.Registers, this.Device.Registers, true, _registerPostProcessors.OfType<BaseItemProcessor>().FirstOrDefault());
								}

								// Runs once per measure, inline, even when nothing changed.
								ApplyRegisterPostProcessors(false);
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
			catch (Exception exc)
			{
				OutDebugMessage(exc, this.Device);
			}
		}

		private void _f73Reader_Result(object sender, ReaderResultEventArgs e)
		{
			ApplyBlockProcessors(e.Result);
		}
		/// <summary>
		/// Each block post-processor gets the result and the device in list order. A failure in one
		/// is swallowed so the rest still run.
		/// </summary>
		internal void ApplyBlockProcessors(IExecutionResult e)
		{
			try
			{
				foreach (IPostProcessor p in _postProcessors)
				{
					try
					{
						p.Execute(e, this.Device);
					}
					catch
					{ }
				}
			}
			catch (Exception exc)
			{
				OutDebugMessage(exc, this.Device);
			}
		}

		/// <summary>
		/// Each register post-processor runs in list order; a failure is logged and the next one
		/// still runs.
		/// </summary>
		public void ApplyRegisterPostProcessors(bool canRunAsync)
		{
			foreach (var regProcessor in _registerPostProcessors)
			{
				try
				{
					regProcessor.Execute(this.Device, canRunAsync);
				}
				catch (Exception exc)
				{
					OutDebugMessage(exc, this.Device);
				}
			}
		}

		private static void OutDebugMessage(Exception exc, DeviceInfo device)
		{
			// When no log instance exists, nothing is written and no exception is raised.
			ServerLog.Instance?.Write("Reader: " + exc.ToString(), ServerLogType.DataRead, ServerLogGroup.Error, device?.UniqueId);
		}

		public bool CanRunPostProcessorsAsync
		{
			get { return _canRunPostProcessorsAsync; }
			set { _canRunPostProcessorsAsync = value; }
		}

		public Boolean ReadMonitoringData73 { get; set; }

		public Int32 MonitoringDataType
		{
			get { return _monitoringDataType; }
			set { _monitoringDataType = value; }
		}

		public Int32 MonitoringDataSize
		{
			get { return _monitoringDataSize; }
			set { _monitoringDataSize = value; }
		}

		public DeviceInfo Device
		{
			get { return _device; }
		}

		/// <summary>
		/// Only the two plain Modbus device types skip the F73 commands and clock sync in
		/// ReadModbusData.
		/// </summary>
		public bool CustomFunctionsNeeded()
		{
			switch (Device.Type)
			{
				case "MODBUS TCP DEVICE":
				case "MODBUS DEVICE":
					return false;
				default:
					return true;
			}
		}

		/// <summary>
		/// The steps run in this order: skip check, pause, F73 config (0x01), F73 archive query
		/// (0x04), archive registers, monitoring registers, monitoring block, error handling, async
		/// diagnostic, clock sync, register post-processors, exchange. The finally block resumes
		/// the device and disposes the stream, and using disposes the master.
		/// </summary>
		private void ReadModbusData(DateTime readFrom, int configCrc)
		{
			using (ModbusMaster master = ComplexReader.CreateMorbusMaster(Device))
			{
				if (Device.GroupMasterLink != null && GroupMasterManager.SkipNeeded(Device, master))
				{
					ServerLog.Instance.Write(String.Format("SKIPPING!. Device U/N: {0} ({1})", Device.UniqueId, readFrom), ServerLogType.DataRead, ServerLogGroup.Message, Device.UniqueId);
					// This return sits before the try, so no pause, resume or stream dispose
					// happens; the using still disposes the master.
					Device.IsSkippedByGroupMaster = true;
					return;
				}
				try
				{
					ServerLog.Instance.Write(String.Format("Reading data. Device U/N: {0} ({1})", Device.UniqueId, readFrom), ServerLogType.DataRead, ServerLogGroup.Message, Device.UniqueId);
					bool customFunctions = CustomFunctionsNeeded();

					// pause / resume
					if (DevicePauseEngine.Current.PauseResumeNeeded(Device))
					{
						DevicePauseEngine.Current.Pause(master, Device);
					}

					ExecutionState state = new ExecutionState();

					var monitorItems = this.Device.Registers.Where(r => !r.IsDiagnostic && r.IsMonitoring).ToList();
					var archiveItems = this.Device.Registers.Where(r => !r.IsDiagnostic && !r.IsMonitoring).ToList();


					if (customFunctions)
					{
						// A configCrc of zero marks this as the device's first configuration read.
						Device.IsFirstConigRead = (configCrc == 0);
						_f73Reader.Execute(Device.Address, new F73ExecutionCondition() { ConfigCrc = configCrc, Command73 = 0x01 }, master);
						// 2 - read start time, type and interval

						ReadSignalCase readSignal = ReadSignalCase.ArchiveOnly;

						state = _f73Reader.Execute(
							Device.Address,
							new F73ExecutionCondition()
							{
								ReadSignalCase = readSignal,
								Command73 = 0x04,
								From = readFrom
							},
							master);

						// The archive is processed only for a new result when archive registers
						// exist. The dataset time is in device time and is converted to database
						// time with the offset.
						if (state.IsResultNew && state.GotResult && archiveItems.Count > 0)
						{
							// 3. Set reading type
							// read archive datasets
							ServerLog.Instance.Write(String.Format("Received datasets, total size={0} time={1}", state.DataSize, state.Time),
								ServerLogType.DataRead,
								ServerLogGroup.Message,
								Device.UniqueId);
							if (state.DataSize > 0)
							{
								RegisterHelper.Read(master, Device.Address, 0, archiveItems, null, ModbusTermination.CanTerminate(Device.Type));

								if (archiveItems.Count > 0)
								{
									// If a dataset was reported but no archive register changed,
									// and a restart plugin exists for this type, the restart runs
									// on a background task and the read ends here; the finally
									// block and using still run, and the restart opens its own
									// master.
									if (!archiveItems.Any(i => i.HasChanges))
									{
										if (DeviceRestartManager.RestartPlugins.ContainsKey(Device.Type))
										{
											Task.Factory.StartNew(new Action(RestartProcedure));
											return;
										}
									}
								}

								Device.Savetime = state.Time.ToDbTime(Device.TimeOffset);
							}
							else
							{
								ServerLog.Instance.Write(String.Format("Corrupted datasets: time {0}", state.Time),
									ServerLogType.DataRead,
									ServerLogGroup.Error,
									Device.UniqueId);

								// A zero-size dataset records a last signal time one minute past
								// the dataset time, for example 12:00 becomes 12:01.
								SqlCommands.AppendLastSignalTime(_device.Id, state.Time.ToDbTime(Device.TimeOffset).AddMinutes(1));
							}
						}
					}
					// MonitorTime is local server time, not device time; ReadMonitoring stamps its
					// block with it.
					Device.MonitorTime = DateTime.Now;

					if (monitorItems.Count > 0)
					{
						RegisterHelper.Read(master, Device.Address, 0, monitorItems, null, ModbusTermination.CanTerminate(Device.Type));
					}

					if (ReadMonitoringData73 && MonitoringDataSize > 0)
					{
						ReadMonitoring(master);
					}

					HandleSlaveErrors(Device.Registers, state.GotResult);

					// Here the diagnostic may run on a background task.
					StartDiagnostic(state, monitorItems, archiveItems, true, _registerPostProcessors.OfType<BaseItemProcessor>().FirstOrDefault());

					if (customFunctions)
					{
						// CanSyncClock takes precedence over ClockSyncSource; the last argument of
						// SyncSystemTime is true only when the device offset is zero.
						if (Device.CanSyncClock)
						{
							ClockSync.Current.Sync(master, Device.Address, Device.Type, Device.Id, Device.TimeOffset, false);
						}
						else if (Device.ClockSyncSource)
						{
							ClockSync.Current.SyncSystemTime(master, Device.Address, Device.Type, Device.TimeOffset == 0);
						}
					}

					ApplyRegisterPostProcessors(_canRunPostProcessorsAsync);

					ExchangeFactory.Factory.ProcessDevice(master, Device);
				}
				finally
				{
					if (DevicePauseEngine.Current.PauseResumeNeeded(Device))
					{
						DevicePauseEngine.Current.Resume(master, Device);
					}

					// The transport's stream (port, socket or adapter) is disposed explicitly
					// here, in addition to the master's own disposal.
					if (master.Transport != null && master.Transport.StreamResource != null) master.Transport.StreamResource.TryDispose();
				}
			}

		}

		/// <summary>
		/// Runs on a background task. It waits restarter.Delay milliseconds when that is positive,
		/// then opens a new master and calls the plugin; any error is logged. If no plugin is found
		/// for the type, it does nothing.
		/// </summary>
		private void RestartProcedure()
		{
			try
			{
				IDeviceRestart restarter;
				if (DeviceRestartManager.RestartPlugins.TryGetValue(Device.Type, out restarter))
				{
					ServerLog.Instance.Write("No archive registers received, restarting...",
						ServerLogType.DataRead,
						ServerLogGroup.Error,
						Device.UniqueId);

					if (restarter.Delay > 0)
					{
						Thread.Sleep(restarter.Delay);
					}

					using (ModbusMaster restartMaster = CreateMorbusMaster(Device))
					{
						restarter.Restart(Device, restartMaster);
						ServerLog.Instance.Write(String.Format("Restarted, U/N: {0}", Device.UniqueId),
							ServerLogType.DataRead,
							ServerLogGroup.Message,
							Device.UniqueId);
					}
				}
			}
			catch (Exception exc)
			{
				ServerLog.Instance.Write("Restart error: " + exc.ToString(),
						ServerLogType.DataRead,
						ServerLogGroup.Error,
						Device.UniqueId);
			}
		}

		/// <summary>
		/// Reads data blocks for background monitoring registers
		/// </summary>
		/// <param name="master"></param>
		private void ReadMonitoring(ModbusMaster master)
		{
			try
			{
				// Requests MonitoringDataSize bytes with the given custom command code. A null
				// reply is ignored, and any exception is swallowed so the main read continues.
				var bytes = Function73Reader.CustomCommand(Device.Address, master, 0, 0, (uint)this.MonitoringDataSize, 0x8060, null);

				if (bytes != null)
				{
					var function73 = new Function73ResultBlocks() { Time = Device.MonitorTime };
					function73.Blocks.Add(new F73Block(bytes, this.MonitoringDataType, false));

					this.ApplyBlockProcessors(function73);
				}
			}
			catch { }
		}

		/// <summary>
		/// Runs only when the expert kernel is enabled. A new archive result sends changed archive
		/// signals, then changed monitoring signals, with the bad-channel check skipped. Otherwise
		/// only changed monitoring signals are sent, and the check is skipped only when the archive
		/// list is empty. Nothing is sent when no signal changed.
		/// </summary>
		public void StartDiagnostic(ExecutionState state, List<ItemData> monitoring, List<ItemData> others, bool canProcessAsync = true, BaseItemProcessor funcProcessor = null)
		{
			try
			{
				if (ExpertKernelWrapper.Factory.IsEnabled)
				{
					IEnumerable<ItemData> signalsToProcess = null;
					bool skipBadChannelCheck = false;

					if (state.GotResult && state.IsResultNew)
					{
						// send data from archive
						skipBadChannelCheck = true;
						signalsToProcess = others.Where(i => i.HasChanges).Concat(monitoring.Where(i => i.HasChanges));
					}
					else
					{
						// no archive data, use only monitoring
						skipBadChannelCheck = others.Count == 0;
						signalsToProcess = monitoring.Where(i => i.HasChanges);
					}

					if (signalsToProcess != null && signalsToProcess.Any())
					{
						// check bad channels and send to expert system
						var parameters = new Tuple<List<ISignalValueAddress>, DeviceInfo, bool, BaseItemProcessor>(
							signalsToProcess.OfType<ISignalValueAddress>().ToList(),
							this.Device,
							skipBadChannelCheck,
							funcProcessor
							);

						if (canProcessAsync)
						{
							// Savetime is read inside StartDiagnosticAsync, so on this path it is
							// the device's value when the task runs.
							Task.Factory.StartNew(new Action<object>(StartDiagnosticAsync), parameters);
						}
						else
						{
							StartDiagnosticAsync(parameters);
						}
					}
				}
			}
			catch (Exception exc)
			{
				OutDebugMessage(exc, this.Device);
			}
		}

		/// <summary>
		/// The kernel switch is checked again because on the async path this may run later. The
		/// device's Savetime is passed as the flow time.
		/// </summary>
		private static void StartDiagnosticAsync(object state)
		{
			var parameters = state as Tuple<List<ISignalValueAddress>, DeviceInfo, bool, BaseItemProcessor>;
			if (parameters != null)
			{
				try
				{
					if (parameters == null || !ExpertKernelWrapper.Factory.IsEnabled)
					{
						return;
					}

					ExpertKernelWrapper.Factory.ProcessFlow(
						parameters.Item1,
						parameters.Item2,
						parameters.Item2.Savetime,
						true,
						parameters.Item3,
						parameters.Item4
						);
				}
				catch (Exception exc)
				{
					OutDebugMessage(exc, parameters.Item2);
				}
			}
		}

		public void Dispose()
		{
			// Removes the handler added in the constructor, so the Function73Reader no longer
			// calls back into this instance.
			_f73Reader.Result -= new ReaderResultEventHandler(_f73Reader_Result);
		}
	}
}
