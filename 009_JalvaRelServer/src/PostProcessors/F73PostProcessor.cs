/*
 * Stores the results of a function-73 read for one device. Configuration bytes are saved first.
 * For block results, signal info is then recorded and the dataset time is checked. The blocks are
 * stored in one of three ways: an empty placeholder when the device skips signal saving, a single
 * LZMA package made by the type's dataset optimizer, or one GZip row per block. After a successful
 * save, the last-signal time is advanced and a PRPD table may be built on a background task.
 * Exceptions are logged; a failure before anything was saved skips the dataset by moving the
 * last-signal time one minute forward.
 */
using netExtensionLib.Compression;
using TORROZO.Conversion;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using JalvaRel.IO.Core;
using JalvaRel.IO.F73;
using JalvaRel.Server.DB;
using Jalvarel.Expert.Kernel.Tools.ArrayTransform;
using JalvaRel.Data;
using JalvaRel.Data.CommonDataModel.DeviceMeasurement;
using Guid = System.Guid;

namespace JalvaRel.Server.PostProcessors
{
	public sealed class F73PostProcessor : IPostProcessor
	{
        public void Execute(IExecutionResult result, DeviceInfo device)
        {
            // Despite its name, ExecuteAsync returns void and runs synchronously on the caller's
            // thread.
            ExecuteAsync(result, device);
        }

        #region Сохранение F73

        private static void SaveDatSignalsInfo(Function73ResultBlocks blocks, DeviceInfo device)
		{
			try
			{
				// A null collection means there are no signals to record; only channels with a
				// non-empty reflectogram get a row, and any failure here is swallowed so the
				// blocks are still saved.
				var collection = DefaultHandlers.Items.GetSignals(device.Type, blocks.Blocks);
				if (collection == null) return;				
				foreach (var item3 in collection.Where((JalvaRel.Data.PdChannel<JalvaRel.Data.IComplexPulse> c) => (c.Reflectogram != null && c.Reflectogram.Items.Count > 0)))
				{
					SqlCommands.InsertDatSignalInfo(device.Id, blocks.Time.ToDbTime(device.TimeOffset), (ushort)item3.Number, 0);
				}
			}
			catch
			{
			}
		}

		private static void ExecuteAsync(IExecutionResult result, DeviceInfo device)
        {
            try
            {
                if (result is Function73Result f73Result)
                {
                    #region Проверка наличия конфигурации

                    // The configuration is stored with the server's current time for both
                    // timestamps, not the device time, together with its CRC.
                    if (f73Result.Config != null && f73Result.Config.Length != 0)
                    {
                        if (ServerVariables.Factory.IsMsFileStorageEnabled)
                        {
                            MsFileTools.SaveConfig(f73Result, device);
                        }
                        
                        SqlCommands.SaveSignal(device.Id, DateTime.Now, DateTime.Now, f73Result.ConfigCrc, 0, f73Result.Config, true);
                    }

                    #endregion

                    #region Сохранение блоков

                    if (f73Result is Function73ResultBlocks blocks)
                    {
                        SaveDatSignalsInfo(blocks, device);
                        
						var saved = false;
                        // Starts as now, so the catch block still has a time to advance if the
                        // device-time conversion throws.
                        var currentTime = DateTime.Now;
						try
						{
                            //Сохранение datset в папку MsFileDb
							currentTime = (f73Result as Function73Result).Time.ToDbTime(device.TimeOffset);
                            // A rejected time saves nothing, leaves the last-signal time
                            // unchanged, and logs nothing.
                            if (BaseItemProcessor.CanAcceptTime(currentTime))
                            {
                                if (ServerVariables.Factory.IsMsFileStorageEnabled)
                                {
                                    MsFileTools.SaveBlocks(blocks, device, currentTime);
                                }

                                var signalInfoTime = currentTime;
                                // The block of type 0 holds the header; its StartTime becomes the
                                // signal start time, otherwise currentTime is used.
                                var headerBlock = blocks.Blocks.FirstOrDefault((F73Block b) => b.Type == 0);
                                if (headerBlock != null && headerBlock.Data != null)
                                {
                                    var handler = SignalHandlers.Items.GetHandlerByType(device.Type);
                                    if (handler != null)
                                    {
                                        var headerData = handler.GetHeaderData(headerBlock.GetData());
                                        if (headerData != null)
                                        {
                                            signalInfoTime = headerData.StartTime.ToDbTime(device.TimeOffset);
                                        }

                                    }
                                }

                                IDatasetOptimizer optimizer;

                                // Stores an empty placeholder row of type 512, then returns early,
                                // so no PRPD table is built for such devices.
                                if (device.IgnoreSignalSave) //Отказ от сохранения датасетов (Порталное оборудование).
                                {
                                    saved = SqlCommands.SaveSignal(device.Id, currentTime, signalInfoTime, 512, 0, new byte[0], false);
                                    SqlCommands.AppendLastSignalTime(device.Id, currentTime);

                                    return;
                                }
                                else if (ServerVariables.Factory.Use7zip && DatasetOptimizer.GetOptimizer(device.Type, out optimizer) && optimizer.LZMAAllowed) //Compression
                                {
                                    byte[] lzma = null;

                                    // When optimizing, the LZMA step reads IsArchived from the
                                    // optimized blocks instead of Archived from the raw ones.
                                    if (ServerVariables.Factory.OptimizeDatasetSize) //Optimize datasets
                                    {
                                        var optBlocks = optimizer.Optimize(blocks.Blocks, b => b.Data, b => b.Type, b => b.Archived);
                                        lzma = optimizer.LZMA(optBlocks, b => b.Data, b => b.Type, b => b.IsArchived);
                                    }
                                    else
                                    {
                                        lzma = optimizer.LZMA(blocks.Blocks, b => b.Data, b => b.Type, b => b.Archived);
                                    }

                                    // The whole dataset goes into one row of type 3; if LZMA
                                    // yields null or the save fails, saved stays false and the
                                    // last-signal time is not advanced.
                                    if (lzma != null && SqlCommands.SaveSignal(device.Id, currentTime, signalInfoTime, 3, 0, lzma, false))
                                    {
                                        saved = true;
                                    }

                                }
                                else
                                {
                                    // Used when 7zip is off, no optimizer exists for the type, or
                                    // the optimizer disallows LZMA.
                                    saved = SaveBlocksGZip(device, blocks, currentTime, signalInfoTime, saved);
                                }

                                if (saved)
						        {
							        SqlCommands.AppendLastSignalTime(device.Id, currentTime);

							        if (ServerVariables.Factory.SavePrpdTable)
                                    {
                                        // Fire-and-forget: the tuple carries the device, blocks
                                        // and time to CreateTablePRPD, which logs its own errors.
                                        Task.Factory.StartNew(CreateTablePRPD, new Tuple<DeviceInfo, Function73ResultBlocks, DateTime>(device, blocks, currentTime));
   							        }
                                }
                            }
						}
						catch (Exception exc)
						{
							// Once data is stored, the error goes to the outer catch instead, so a
							// saved dataset is never skipped as corrupted.
							if (saved)
							{
								throw exc;
							}

							ServerLog.Instance.Write("Save BLOCK error: " + exc.Message,
								ServerLogType.DataRead, ServerLogGroup.Error, device.UniqueId);
							ServerLog.Instance.Write("Skipping corrupted dataset!",
								ServerLogType.DataRead, ServerLogGroup.Message, device.UniqueId);
							// Skips the dataset by moving the last-signal time one minute past it,
							// e.g. 10:00 becomes 10:01.
							SqlCommands.AppendLastSignalTime(device.Id, currentTime.AddMinutes(1.0));
							ServerLog.Instance.Write("Corrupted dataset skipped!",
								ServerLogType.DataRead, ServerLogGroup.Message, device.UniqueId);
						}
                    }
                    #endregion
                }
            }
			catch (Exception exc)
			{
				ServerLog.Instance.Write("Save signal error: " + exc.Message,
					ServerLogType.DataRead, ServerLogGroup.Error, device.UniqueId);
			}
        }

        private static bool SaveBlocksGZip(DeviceInfo device, Function73ResultBlocks blocks, DateTime saveTime, DateTime startTime, bool saved)
        {
            // Each block gets its own row with its Type and an archived flag of 1 or 0; the result
            // is true if any row was saved or if saved was already true.
            foreach (var block in blocks.Blocks)
            {
                if (SqlCommands.SaveSignal(device.Id, saveTime, startTime, block.Type,
                    block.Archived ? 1 : 0, block.Data, true))
                {
                    saved = true;
                }
            }

            return saved;
        }

        private static void CreateTablePRPD(object state)
        {
            // A state that is not the expected tuple is ignored silently.
            var typedState = state as Tuple<DeviceInfo, Function73ResultBlocks, DateTime>;
            if (typedState != null)
            {
                try
                {
                    var collection = DefaultHandlers.Items.GetSignalsNoError(typedState.Item1.Type, typedState.Item2.Blocks);
                    if (collection == null)
                    {
                        return;
                    }

                    var tablePrpds = TablePRPD.Create(collection as PdChannelCollection<IComplexPulse>);

                    foreach (TablePRPD t in tablePrpds)
                    {
                        // One parameter row per table, keyed by the table's channel and stamped
                        // with the dataset time.
                        SqlCommands.SaveDeviceParameter(typedState.Item1.Id, t.Header.Channel, 0, typedState.Item3, t.ToByteArray());
                    } 
                }
                catch (Exception exc)
                {
                    OutDebugMessage(exc, typedState.Item1);
                }
            }
        }

        private static void OutDebugMessage(Exception exc, DeviceInfo device)
        {

            // The device may be null, so its UniqueId is read with the null-conditional operator.
            ServerLog.Instance.Write("F73PP: " + exc.ToString(), ServerLogType.DataRead, ServerLogGroup.Error, device?.UniqueId);
        }

        #endregion

	}
}
