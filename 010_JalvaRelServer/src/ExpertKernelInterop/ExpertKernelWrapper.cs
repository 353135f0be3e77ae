/*
 * Holds one process-wide instance of a compiled diagnostic subsystem collection and runs it over
 * incoming signal flows for each object of a device. Initialize builds the collection from a
 * stored settings blob, attaches a server data adapter, merges per-object stand-alone settings
 * into subsystem overrides and derives cross-device signal bindings; Reinit disposes the old
 * adapter and swaps in a fresh instance. ProcessFlow builds one CallerInfo per device object,
 * picks the subsystem keys bound to that object, executes the collection and then, under a
 * database lock, writes alarm factors, channel states, log entries, reports and alarm-list
 * messages. After all objects it pushes collected output values and evaluates complex signals
 * through a function processor. Subsystem, channel and object lookups run under a second lock and
 * go through the adapter's cache when that adapter is present.
 */
using JalvaRel.Data;
using JalvaRel.Reporting;
using JalvaRel.Server.Diagnostic;
using JalvaRel.Server.DB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using Jalvarel.Expert.Kernel;
using JalvaRel.Server.ComplexSignals;
using Jalvarel.Expert.Kernel.Tools;
using JalvaRel.Server.PostProcessors;
using netExtensionLib.Sql;
using Jalvarel.Expert.Kernel.AlarmFactor;

namespace JalvaRel.Server.ExpertKernelInterop
{
	public sealed class ExpertKernelWrapper
	{
		/// <summary>
		/// Set at type initialization; Initialize returns an instance on every path, including
		/// failures, so Factory is not null, though its collection may be null.
		/// </summary>
		private static ExpertKernelWrapper factory = Initialize();

		private SubsystemCollection _subsystems;

		/// <summary>
		/// Serializes the subsystem key, enabled channel and device object lookups.
		/// </summary>
		private readonly object _lock = new object();

		/// <summary>
		/// Serializes the per-object persistence in ProcessFlow; subsystem execution itself runs
		/// outside this lock.
		/// </summary>
		private readonly object _databaseLock = new object();

		public static void Reinit()
		{
			// The as-cast yields null when there is no collection or the adapter is not
			// IDisposable, and a using over null does nothing, so the old adapter is disposed only
			// when it can be. The static field is then replaced rather than changed, so references
			// already taken from Factory keep the old collection.
			using (factory.Subsystems?.DataAdapter as IDisposable) { }

            factory = Initialize();
		}

		public static ExpertKernelWrapper Factory
		{
			get => factory;
		}

		public bool IsEnabled
		{
			get
			{
				// False both when no collection was loaded (missing blob or failed Initialize) and
				// when the loaded collection has no subsystems.
				if (_subsystems != null)
				{
					return _subsystems.Subsystems.Count > 0;
				}

                return false;
			}
		}

        public SubsystemCollection Subsystems 
        { 
            get => _subsystems; 
        }

		/// <summary>
		/// Filters the object's bound keys by execution case; the joins also drop keys not in the
		/// collection. Example with A (Skip), B (OnStateChanged), C (any other case): allResolved
		/// true gives {B, C}; allResolved false with updateDatabase true gives {A, B}; allResolved
		/// false with updateDatabase false gives {B}, because Skip was removed by the first step.
		/// </summary>
		private string[] EnumarateSubsystems(DeviceInfo device, long objectId, bool allResolved, bool updateDatabase)
		{
			var newKeys = EnumarateSubsystems(device, objectId);
			if (!updateDatabase || allResolved)
			{
				newKeys = (from a in newKeys
                           join b in _subsystems.Subsystems on a equals b.Key
                           where b.ExecutionCase != SubsystemExecutionCase.Skip
                           select a).ToArray();
			}

			if (allResolved)
			{
				return newKeys;
			}

			return (from a in newKeys
                    join b in _subsystems.Subsystems on a equals b.Key
					where b.ExecutionCase == SubsystemExecutionCase.OnStateChanged || b.ExecutionCase == SubsystemExecutionCase.Skip
                    select a).ToArray();
		}

		/// <summary>
		/// Maps the stand-alone rows for this device and object that carry an ExternalRuleId to
		/// subsystem keys by matching ExternalId. Returns an empty array when there is no
		/// collection or the query throws, which makes ProcessFlow skip that object.
		/// </summary>
		private string[] EnumarateSubsystems(DeviceInfo device, long objectId)
		{
			lock (_lock)
			{
                if (_subsystems != null)
				{
					if (_subsystems.DataAdapter is not PrivilixServerDataAdapter adapter)
					{
						try
						{
                            return (from s in Diagnostic.SqlCommands.GetStandAlones(device.UniqueId, objectId)
                                   where s.ExternalRuleId.HasValue
                                   join b in _subsystems.Subsystems on s.ExternalRuleId.Value equals b.ExternalId
                                   select b.Key).ToArray();
						}
						catch
						{
							return Array.Empty<string>();
						}
					}

					// With the server adapter the same query is cached for ten minutes under a key
					// built from the device unique id and the object id.
					return adapter.CacheManager.GetOrAddGet(string.Format("Subsystems by {0} {1}", device.UniqueId, objectId), TimeSpan.FromMinutes(10.0), true, delegate
                    {
                        try
                        {
                            return (from s in Diagnostic.SqlCommands.GetStandAlones(device.UniqueId, objectId)
                                   where s.ExternalRuleId.HasValue
                                   join b in _subsystems.Subsystems on s.ExternalRuleId.Value equals b.ExternalId
                                   select b.Key).ToArray();
                        }
                        catch
                        {
                            return Array.Empty<string>();
                        }
                    });
				}

				return Array.Empty<string>();
			}
		}

		/// <summary>
		/// Returns channel info for the device, cached for ten minutes under the server adapter.
		/// Any exception in the first path, including a null collection, falls back to a direct
		/// query, whose own exception reaches the catch in ProcessFlow.
		/// </summary>
		private DevicObjectChannelInfo[] GetEnabledChannels(long deviceUniqueId)
		{
			lock (_lock)
			{
				try
				{
					if (_subsystems.DataAdapter is not PrivilixServerDataAdapter adapter)
					{
						return Diagnostic.SqlCommands.GetChannelInfoByKey(deviceUniqueId).ToArray();
					}

					return adapter.CacheManager.GetOrAddGet(string.Format("Enabled channels by {0}", deviceUniqueId), TimeSpan.FromMinutes(10.0), true, () => Diagnostic.SqlCommands.GetChannelInfoByKey(deviceUniqueId).ToArray());
				}
				catch
				{
					return Diagnostic.SqlCommands.GetChannelInfoByKey(deviceUniqueId).ToArray();
				}
			}
		}

		/// <summary>
		/// Same pattern as GetEnabledChannels, returning the device's object ids with duplicates
		/// removed.
		/// </summary>
		private uint[] GetDeviceObgects(long deviceUniqueId)
		{
			lock (_lock)
			{
				try
				{
					if (_subsystems.DataAdapter is not PrivilixServerDataAdapter adapter)
					{
						return DB.SqlCommands.GetDeviceObjects(deviceUniqueId).Distinct().ToArray();
					}

					return adapter.CacheManager.GetOrAddGet(string.Format("Objecte by by {0}", deviceUniqueId), TimeSpan.FromMinutes(10.0), true, () => DB.SqlCommands.GetDeviceObjects(deviceUniqueId).Distinct().ToArray());
				}
				catch
				{
					return DB.SqlCommands.GetDeviceObjects(deviceUniqueId).Distinct().ToArray();
				}
			}
		}

		/// <summary>
		/// Applies the configured report culture to the current thread and to report expressions so
		/// formatting during compilation and report building follows it; a null culture leaves
		/// everything as is and any failure is ignored.
		/// </summary>
		private static void SetupCulture()
		{
			try
			{
				var culture = ServerVariables.Factory.ReportCulture;
				if (culture != null)
				{
					Thread.CurrentThread.CurrentCulture = culture;
					Thread.CurrentThread.CurrentUICulture = culture;
					ReportExpressionCollection.DefaultCulture = culture;
				}
			}
			catch { }
		}

		/// <summary>
		/// Returns false only for the single device type compared here; for that type, callers with
		/// no enabled channels are kept.
		/// </summary>
		private static bool NeedFelterReportCallers(string deviceType)
		{
			if (deviceType == "TIM3")
            {
                return false;
            }

            return true;
		}

		/// <summary>
		/// Returns null when updateDatabase is true because results are persisted instead, and also
		/// when an exception occurs or no report was produced; otherwise returns all report parts
		/// concatenated.
		/// </summary>
		public Report ProcessFlow(List<ISignalValueAddress> flow, DeviceInfo device, DateTime time, bool updateDatabase, bool allResolved = true, BaseItemProcessor funcProcessor = null)
		{
			try
			{
				SetupCulture();
                var subs = GetEnabledChannels(device.UniqueId);
				var callers = new List<CallerInfo>();
				uint[] objects = GetDeviceObgects(device.UniqueId);

                int index;
				// One caller per device object, each receiving only the enabled channels of its
				// own object. Example: channels (object 1, ch 3) and (object 2, ch 5) with objects
				// [1, 2] give caller 1 the list [3] and caller 2 the list [5].
				for (index = 0; index < objects.Length; index++)
				{
					uint objectId = objects[index];
					var caller = new CallerInfo
					{
						DeviceTitle = device.Title,
						InputFlow = flow,
						DeviceType = device.Type,
						DeviceUniqueKey = device.UniqueId,
						EnabledChannels = new List<uint>(from i in subs
						                                 where i.ObjectId == objectId
						                                 select (uint)i.Channel),
						ObjectId = objectId,
						Time = time
					};

					callers.Add(caller);
				}

				IEnumerable<CallerInfo> calleres = callers;
				// The filter applies only when there are several objects, so a lone object is
				// processed even if it has no enabled channels.
				if (callers.Count > 1 && NeedFelterReportCallers(device.Type))
				{
					calleres = from c in callers
					           where c.EnabledChannels.Count > 0
					           select c;
				}

                var resultReports = new List<Report>();
				// Shared across all objects: batchOutput keeps the first value seen for each
				// address, messagedRules collects report ids from every object, and
				// saveAllMessages stays false once any object selects a Skip or OnStateChanged
				// subsystem.
				var batchOutput = new Dictionary<int, OutputValue>();
                var messagedRules = new List<uint>();
				bool saveAllMessages = true;
				int processed = 0;
				foreach (CallerInfo thisCaller in calleres)
				{
					// Skip subsystems can survive the key filter only when allResolved is false
					// and both updateDatabase and a function processor are present.
					string[] keysToProcess = EnumarateSubsystems(device, thisCaller.ObjectId, allResolved, updateDatabase && funcProcessor != null);
					if (keysToProcess.Length == 0)
                    {
						continue;
                    }

					var ss = from a in keysToProcess
							 join b in _subsystems.Subsystems on a equals b.Key
							 select b;

					thisCaller.EnabledSubsysyemKeys = keysToProcess.Select((string s) => s).Distinct();
					ServerLog.Instance.Write(string.Format("Diagnostic started. Object ID: {0}; Device U/N: {1}; Subsystems: {2}.", thisCaller.ObjectId, device.UniqueId, string.Join(", ", thisCaller.EnabledSubsysyemKeys)), ServerLogType.Diagnostic, ServerLogGroup.Message);
					if (ss.Any((Subsystem s) => s.ExecutionCase == SubsystemExecutionCase.Skip || s.ExecutionCase == SubsystemExecutionCase.OnStateChanged))
					{
						saveAllMessages = false;
					}

					SubsystemCollectionOutput result = _subsystems.Execute(thisCaller);
					processed++;

					// allstate becomes the highest channel state among this object's processed
					// outputs and is used as report severity and stored state; messagedResult
					// records whether any output belonged to the selected keys.
					int allstate = 0;
					bool messagedResult = false;
					ServerLog.Instance.Write($"Diagnostic completed! Object ID: {thisCaller.ObjectId}; Device U/N: {device.UniqueId}.", ServerLogType.Diagnostic, ServerLogGroup.Message);
					lock (_databaseLock)
					{
						var context = new AlarmFactorContext(thisCaller.Time, thisCaller.ObjectId, thisCaller.DeviceUniqueKey);
						AlarmFactorProcessorManager.Process(result, context);
						// After storing the new alarm factor entries, the summed state is
						// recomputed from the stored contexts for this object and time, and each
						// resulting context is written too.
						if (updateDatabase && context.EntryCount > 0)
						{
							DB.SqlCommands.UpdateAlarmFactor(context);
							var prevContext = AlarmFactorProcessorManager.GetSumState(DB.SqlCommands.SelectContext(thisCaller.ObjectId, thisCaller.Time), thisCaller.ObjectId, thisCaller.Time);
							if (prevContext != null)
							{
								foreach (var pcontex in prevContext)
								{
									DB.SqlCommands.UpdateAlarmFactor(pcontex);
								}
							}
						}

						var asrm = new List<MOutput>();
						// Groups non-empty outputs by subsystem group; hideDependent is true when
						// the group holds no Rule subsystem, and each group is walked from highest
						// state down.
						foreach (var calcItem in from i in result.Result
						                         where !i.Value.IsEmpty
						                         group i by i.Value.Input.Subsystem.Group)
						{
							bool hideDependent = !calcItem.Any((KeyValuePair<string, MOutput> s) => s.Value.Input.Subsystem.Type == SubsystemType.Rule);
							foreach (var a20 in from i in calcItem
												orderby i.Value.State descending
												select i)
							{
                                // Positive state-log entries go to the device system log before
                                // the key check below, so outputs of subsystems not selected for
                                // this object are logged as well.
                                if (a20.Value.StateLog.Count > 0 && updateDatabase)
                                {
	                                var logItems = a20.Value.StateLog.Where(i => i.State > 0);
	                                if (logItems.Any())
	                                {
		                                SysLogDevice.Current.AddLogEntry(logItems.Select(e =>
			                                new SysLogDeviceEntry(time, device.Id, (int)e.Channel, SysLogEventType.DiagnosticStateChange,
				                                (int)e.Owner.ExternalId, e.State,
				                                e.Messaage)).ToArray());
	                                }
                                }

                                // Output values are gathered for every non-empty output, selected
                                // or not.
                                foreach (var batchOutputValue in a20.Value.OutputValues)
								{
									if (!batchOutput.ContainsKey(batchOutputValue.Address))
									{
										batchOutput.Add(batchOutputValue.Address, batchOutputValue);
									}
								}

								// Outputs from subsystems outside this object's selected keys stop
								// here and produce no stored state or message.
								if (!keysToProcess.Any((string i) => i == a20.Value.Input.Subsystem.Key))
								{
									continue;
								}

								messagedResult = true;
								// Rules always continue; a non-rule output continues only if its
								// group has no Rule and it can affect state. Example: a group with
								// a Rule and a non-rule subsystem skips the non-rule one.
								if (a20.Value.Input.Subsystem.Type != SubsystemType.Rule && (!hideDependent || !a20.Value.Input.Subsystem.CanAffectState))
                                {
                                    continue;
                                }

								// Virtual channels are stored with an offset of 65535, so virtual
								// channel 2 is saved as 65537.
								int channelOffset = a20.Value.Input.HasVirtualChannels ? 65535 : 0;
								var savedStates = new List<KeyValuePair<int, int>>();
								List<KeyValuePair<int, int>> prevStates = null;
                                // Messages need a non-empty message list expression and database
                                // updates; previous states are fetched before the inserts below
                                // run.
                                bool doesProcessMessage = !string.IsNullOrEmpty(a20.Value.Input.Subsystem.MessageListExpression) && updateDatabase;
                                if (ServerVariables.Factory.NewObjectMessageOnChannelChange && doesProcessMessage)
                                {
                                    prevStates = DB.SqlCommands.GetDiagStates(a20.Value.Input.CallerInformation.ObjectId, a20.Value.Input.CallerInformation.DeviceUniqueKey, (int)a20.Value.Input.Subsystem.ExternalId, time);
                                }

                                // allstate is raised even when nothing is written; savedStates
                                // keeps the offset channel number paired with the state just
                                // inserted.
                                foreach (KeyValuePair<uint, int> state in a20.Value.ChannelStates)
								{
									allstate = Math.Max(allstate, state.Value);
									if (updateDatabase)
									{
										DB.SqlCommands.InsertDiagState(a20.Value.Input.CallerInformation.ObjectId, a20.Value.Input.CallerInformation.DeviceUniqueKey, (int)a20.Value.Input.Subsystem.ExternalId, state.Value, (int)(state.Key + channelOffset), time, device.Id);
										savedStates.Add(new KeyValuePair<int, int>((int)(state.Key + channelOffset), state.Value));
                                    }
								}

                                if (doesProcessMessage)
                                {
                                    if (ServerVariables.Factory.NewObjectMessageOnChannelChange)
                                    {
                                        // Marks the old message for closing when some channel now
                                        // has a positive state different from the stored one.
                                        if (ChannelStateChanged(prevStates, savedStates))
                                        {
                                            a20.Value.FinalizeOldMessage = true;
                                        }
                                    }

                                    asrm.Add(a20.Value);
                                }
                            }
						}

						// Without a selected output this object adds no reports or messages; the
						// continue leaves the lock and moves to the next caller.
						if (!messagedResult)
						{
							continue;
						}

						// One report per subsystem key, each part stamped with time, device,
						// object and allstate as severity.
						foreach (var reporg in from e in result.OrderedReport
											   group e by e.SubsysyemKey)
						{
                            var rep = Report.Build(Enumerable.Empty<IVariable>(), reporg);
                            foreach (ReportPart part in rep.Parts)
							{
								part.SaveTime = time;
								part.DeviceKey = thisCaller.DeviceUniqueKey;
								part.ObjectId = thisCaller.ObjectId;
								part.Severity = (Severity)allstate;
							}

							resultReports.Add(rep);
							if (!updateDatabase)
							{
								continue;
							}

							// The new report id joins the ids from earlier objects, and when
							// saveAllMessages still holds, cleanup receives the whole accumulated
							// list.
							messagedRules.Add(Diagnostic.SqlCommands.InsertReport(thisCaller.Time, allstate, rep, (int)thisCaller.DeviceUniqueKey, null, 1.0, (int)reporg.Key, thisCaller.ObjectId));
							if (saveAllMessages && messagedRules.Count > 0)
							{
								Diagnostic.SqlCommands.CleanupReportResults(device.UniqueId, messagedRules, time);
							}
						}

						foreach (var item in asrm)
						{
                            AddMessage(item, result);
						}
                    }
				}

				// Output values and complex signal evaluation run once after all objects and only
				// when a function processor is given; evaluation also needs at least one executed
				// object.
				if (updateDatabase)
				{
					if (funcProcessor != null && batchOutput.Count > 0)
					{
						InsertOutput(device, batchOutput, time, funcProcessor);
					}

					if (processed > 0 && funcProcessor != null)
					{
						EvaluateVariables(flow, device, time, funcProcessor);
					}

					return null;
				}

				return ConcatReports(resultReports);
			}
			catch (Exception exc)
			{
				OutDebugMessage(exc);
				return null;
			}
		}

        /// <summary>
        /// True only when a channel present in both lists has a new positive state different from
        /// the old one. Example: old (3, 1) and new (3, 2) gives true; new (3, 0) gives false; a
        /// channel with no old entry is ignored. An empty or null list on either side gives false.
        /// </summary>
        private static bool ChannelStateChanged(List<KeyValuePair<int, int>> oldStates, List<KeyValuePair<int, int>> newStates)
        {
            if (oldStates == null || oldStates.Count == 0)
            {
                return false;
            }

            if (newStates == null || newStates.Count == 0)
            {
                return false;
            }

            return (from a in (from a in oldStates
                              join b in newStates on a.Key equals b.Key
                              where b.Value > 0 && b.Value != a.Value
                              select new { a, b })
                    select a.b).Any();
        }

		/// <summary>
		/// Takes the device registers whose addresses appear in the flow, drops invalid ones and
		/// hands them to the complex signal check; any failure is ignored.
		/// </summary>
		private static void EvaluateVariables(List<ISignalValueAddress> flow, DeviceInfo device, DateTime time, BaseItemProcessor funcProcessor)
		{
			try
			{
                var items = from a in flow
                           join b in device.Registers on a.Address equals b.Address
                           select b;
                if (items.Any())
                {
                    ComplexSignalProcessor.Check(items.Where(i => !i.Invalid), 0, time, funcProcessor, device, time);
                }
            }
			catch { }
		}

		/// <summary>
		/// Needs the server adapter for its cache; otherwise nothing is written. The
		/// diagnostic-only device snapshot is cached for one minute.
		/// </summary>
		private void InsertOutput(DeviceInfo device, Dictionary<int, OutputValue> output, DateTime time, BaseItemProcessor funcProcessor)
		{
			try
			{
				if (_subsystems.DataAdapter is not PrivilixServerDataAdapter adapter)
				{
					return;
				}

				DeviceInfo di = adapter.CacheManager.GetOrAddGet(string.Format("DIAGNOSTICDEVICE_{0}", device.Id), TimeSpan.FromMinutes(1.0), true, () => DB.SqlCommands.GetSingleDevice(device.Id, DB.SqlCommands.RegisterQueryMode.DiagnosticOnly));
				if (di != null)
				{
					// Change flags on every register are cleared, times are stamped, and only
					// registers whose address matches an output receive a value before the
					// processor executes; outputs without a matching register are dropped by the
					// join.
					foreach (ItemData reg in di.Registers)
					{
						reg.HasChanges = false;
					}

					di.Savetime = time;
					di.MonitorTime = time;
					var values = from a in output
								 join b in di.Registers on a.Value.Address equals (int)b.Address
								 select new { Out = a, Reg = b };
					foreach (var adress in values)
					{
						adress.Reg.Value = adress.Out.Value.Value;
						adress.Reg.CustomTimestamp = time;
					}

					funcProcessor.Execute(di, false);
				}
			}
			catch (Exception exc2)
			{
				OutDebugMessage(exc2);
			}
		}

		/// <summary>
		/// Copies the parts of every report, in order, into one new report; returns null for an
		/// empty list or on any error.
		/// </summary>
		private Report ConcatReports(List<Report> items)
		{
			try
			{
				if (items.Count == 0)
				{
					return null;
				}

				var target = new Report();
				foreach (Report item in items)
				{
					foreach (ReportPart element in item.Parts)
					{
						target.Parts.Add(element);
					}
				}

				return target;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Posts one alarm-list entry for an output's channel states, using the highest state as
		/// its value; outputs without channel states post nothing. The attached saved report holds
		/// every ordered report element of the whole collection run, not only this subsystem's, and
		/// is dropped when report saving is disabled.
		/// </summary>
		private void AddMessage(MOutput modelOutput, SubsystemCollectionOutput result)
		{
			try
			{
				if (modelOutput.ChannelStates.Count == 0)
				{
					return;
				}

				int maxStateValue = modelOutput.ChannelStates.Max((KeyValuePair<uint, int> s) => s.Value);
				var rep = new ReportElementCollection();
				rep.AddRange(result.OrderedReport);
				var states = new Dictionary<int, int>();
				foreach (KeyValuePair<uint, int> a in modelOutput.ChannelStates)
				{
					states.Add((int)a.Key, a.Value);
				}

				var di = new DeviceChannelInfo
				{
					States = states,
					Info = new SavedReport
					{
						Elements = rep
					}
				};

				if (ServerVariables.Factory.IgnoreReportSaving)
				{
					di.Info = null;
				}

				double state;
				bool canFinalize = true;
				// Rule output types post the negated external id, so id 42 becomes -42, and never
				// close an older message; other types post the id unchanged.
				switch (result.Type)
				{
					case SubsystemCollectionOutputType.Rule:
					case SubsystemCollectionOutputType.RuleOutput:
						state = modelOutput.Input.Subsystem.ExternalId * -1L;
						canFinalize = false;
						break;
					default:
						state = modelOutput.Input.Subsystem.ExternalId;
						break;
				}

				if (canFinalize && ServerVariables.Factory.NewObjectMessageOnChannelChange)
                {
					// Before the new entry, the earlier message is closed by posting state 0 with
					// no channel info.
					if (modelOutput.FinalizeOldMessage)
					{
						DataStorageService.Current.AlarmListObject.Add(modelOutput.Input.CallerInformation.ObjectId, state, 0,
							modelOutput.Input.CallerInformation.Time, AlarmObject.DiagnosticsEntry, modelOutput.Input.CallerInformation.DeviceUniqueKey, null, false);	
					}
                }

				DataStorageService.Current.AlarmListObject.Add(modelOutput.Input.CallerInformation.ObjectId, state, maxStateValue, modelOutput.Input.CallerInformation.Time, AlarmObject.DiagnosticsEntry, modelOutput.Input.CallerInformation.DeviceUniqueKey, di, true);
			}
			catch { }
		}

		private static void OutDebugMessage(Exception exc)
		{
			ServerLog.Instance.Write(exc.Message, ServerLogType.Diagnostic, ServerLogGroup.Error);
		}

		/// <summary>
		/// Reads the settings blob up to three times in immediate succession and builds from the
		/// first non-null read. If every read is null, or any step throws, an empty wrapper is
		/// returned, whose IsEnabled is false. The adapter is attached before the collection is
		/// initialized.
		/// </summary>
		private static ExpertKernelWrapper Initialize()
		{
			try
			{
				SetupCulture();
				ServerLog.Instance.Write("Starting compiling diagnostic subsystems...", ServerLogType.Diagnostic, ServerLogGroup.Message);

				for (int i = 0; i < 3; i++)
				{
					byte[] bytes = DB.SqlCommands.GetStoredData("SUBSYSTEMSETTINGS");
					if (bytes != null)
					{
						var wrapper = new ExpertKernelWrapper
						{
							_subsystems = SubsystemCollection.FromByteArray(bytes)
						};
                        var adapter = new PrivilixServerDataAdapter
                        {
                            RenderInterface = new PrpdRenderInterface()
                        };
                        wrapper.Subsystems.DataAdapter = adapter;

						wrapper.Subsystems.Initialize();
						List<StandAloneSetting> allSettings = Diagnostic.SqlCommands.GetStandAloneSettings();
						foreach (Subsystem sub in wrapper.Subsystems.Subsystems)
						{
							// Merges each stand-alone setting for this subsystem into the override
							// for its object and device key, creating the override if needed. An
							// item is added only when its key is absent, so entries already in the
							// blob and the first database row for a key take precedence.
							IEnumerator<StandAloneSetting> enumerator = (from s in allSettings
																		 where s.IdExternal == sub.ExternalId
																		 select s).GetEnumerator();
							try
							{
								while (enumerator.MoveNext())
								{
									StandAloneSetting o = enumerator.Current;
									var over = sub.SettingsOverride.FirstOrDefault((SubsystemSettingsOverride s) => s.ObjectId == o.ObjectId && s.DeviceKey == o.DeviceKey);
									if (over == null)
									{
										over = new SubsystemSettingsOverride
										{
											DeviceKey = o.DeviceKey,
											ObjectId = o.ObjectId
										};
										sub.SettingsOverride.Add(over);
									}

									if (!over.Items.Any((SettingsItem j) => j.Key == o.Key))
									{
										over.Items.Add(new SettingsItem
										{
											Key = o.Key,
											Type = (TypeCode)o.DataType,
											Val = o.Value
										});
									}
								}
							}
							finally
							{
								if (enumerator != null)
								{
									enumerator.Dispose();
								}
							}
						}

						LoadExternalBindings(wrapper);
						ServerLog.Instance.Write("Compiling finished!", ServerLogType.Diagnostic, ServerLogGroup.Message);
						return wrapper;
					}
				}

				return new ExpertKernelWrapper();
			}
			catch (Exception exc)
			{
				OutDebugMessage(exc);
				return new ExpertKernelWrapper();
			}
		}

		/// <summary>
		/// For each subsystem with a RelatedDevice binding set, pairs devices that share an object:
		/// a device whose type matches a related binding (case-insensitive) becomes the target, and
		/// a device in the same object whose type exactly equals a signal or mirror binding type
		/// becomes the source. Example: object 7 with device X (unique 100) and device Y (unique
		/// 200) gives source 200, target 100. Any failure ends loading silently.
		/// </summary>
		private static void LoadExternalBindings(ExpertKernelWrapper wrapper)
		{
			try
			{
				DataTable devices = DB.SqlCommands.GetEnabledDevices();
				foreach (Subsystem sub in wrapper.Subsystems.Subsystems)
				{
					if (!sub.Bindings.Items.Any((DataBindingSet i) => i.Type == DataBindingType.RelatedDevice))
					{
						continue;
					}

					IEnumerable<DataBinding> bindingSets = (from i in sub.Bindings.Items
															where i.Type == DataBindingType.RelatedDeviceBySignal || i.Type == DataBindingType.MirrorDevice
															select i).SelectMany((DataBindingSet i) => i.Items);
					IEnumerable<DataBinding> relatedSets = (from i in sub.Bindings.Items
															where i.Type == DataBindingType.RelatedDevice
															select i).SelectMany((DataBindingSet i) => i.Items);
					var groupedDevices = from DataRow r in devices.Rows
										 group r by r.GetCellAs<uint>("id_object");
					foreach (IGrouping<uint, DataRow> groupedDevice in groupedDevices)
					{
						foreach (DataRow row in groupedDevice)
						{
							string type = row.GetCellAs<string>("s_type");
							foreach (DataBinding externalBinding in from t in relatedSets
																	where t.DeviceType.Equals(type, StringComparison.InvariantCultureIgnoreCase)
																	select t)
							{
								// Grouping the signal and mirror bindings by device type yields
								// each matching source row once per distinct type.
								foreach (DataRow relatedDeviceRow in from g in bindingSets.GroupBy((DataBinding g) => g.DeviceType)
                                                                     join b in groupedDevice on g.Key equals b.GetCellAs<string>("s_type")
                                                                     select b)
								{
									// The binding value comes from the set that contains the
									// matched related binding.
									DataBindingSet subBindig = sub.Bindings.Items.FirstOrDefault((DataBindingSet s) => s.Items.Contains(externalBinding));
									if (subBindig != null)
									{
										wrapper.Subsystems.ExternalBindings.Items.Add(new ExternalDeviceSignalBinding
										{
											SourceDeviceKey = relatedDeviceRow.GetCellAs<uint>("unique_number"),
											TargetDeviceKey = row.GetCellAs<uint>("unique_number"),
											TargetDeviceType = type,
											Value = subBindig.Value,
											SubsystemKey = sub.Key
										});
									}
								}
							}
						}
					}
				}

				devices.Dispose();
			}
			catch { }
		}
	}
}
