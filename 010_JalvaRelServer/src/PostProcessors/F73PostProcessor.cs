/*
 * Saves the results of a function-73 read for one device. It stores the configuration bytes and
 * caches the latest blocks per device. It also unpacks a single wrapped block, records signal-info
 * rows and sensor types, and writes the dataset either as one LZMA row or as one row per block.
 * File-storage copies are written when enabled, and PRPD tables are built on a background task.
 * Execute drives everything through ExecuteAsync on the calling thread, and every step's errors
 * are logged or swallowed instead of propagating. DataBlockCache is the only shared state. It
 * holds the most recent blocks keyed by the device's UniqueId.
 */
using JalvaRel.Data;
using JalvaRel.Data.CommonDataModel;
using static JalvaRel.Data.PrivilixConstants;
using JalvaRel.Data.IXVANOR;
using JalvaRel.IO.F73;
using JalvaRel.Server.DB;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using JalvaRel.IO.Core;
using netExtensionLib.Xml;

namespace JalvaRel.Server.PostProcessors
{
    /// <summary>
    /// Сохранение блоков измерений
    /// </summary>
    public sealed class F73PostProcessor : IPostProcessor
    {

        /// <summary>
        /// Последние полученные блоки измерения для устройств
        /// </summary>
        internal static ConcurrentDictionary<long, IEnumerable<IDataBlock>> DataBlockCache { get; } = new ConcurrentDictionary<long, IEnumerable<IDataBlock>>();

        /// <summary>
        /// The whole save runs synchronously here; only the PRPD table build is started as a
        /// separate task.
        /// </summary>
        public void Execute(IExecutionResult result, DeviceInfo device)
        {
            ExecuteAsync(result, device);
        }

        /// <summary>
        /// Drops the cached blocks for this device; a missing entry or any error is ignored.
        /// </summary>
        internal static void ClearBlockCache(DeviceInfo device)
        {
            try
            {
                DataBlockCache.TryRemove(device.UniqueId, out var b);
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Replaces the cached entry. Passing null just clears it. The collection reference itself
        /// is stored, not a copy.
        /// </summary>
        internal static void SetBlockCache(DeviceInfo device, IEnumerable<IDataBlock> blocks)
        {
            try
            {
                DataBlockCache.TryRemove(device.UniqueId, out var b);
                if (blocks != null)
                    DataBlockCache.TryAdd(device.UniqueId, blocks);
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Выполнить сохранение ифнормации о датчиках в dat_signal_info.
        /// </summary>
        /// <param name="blocks">Измерение</param>
        /// <param name="device">Устройство</param>
        private static void SaveDatSignalsInfo(Function73ResultBlocks blocks, DeviceInfo device)
        {
            // Failures anywhere in this method, including in UpdateSensorTypes, are swallowed
            // because the signal info is optional.
            try
            {
                // If the blocks cannot be turned into channel data, neither signal-info rows nor
                // sensor types are written.
                var pdData = DefaultHandlers.Items.GetSignalsNoError(device.Type, blocks.Blocks);
                if (pdData == null)
                    return;

                // Сначала все с замерами (если один замер отключен, но есть данные о нем, то всеравно записываем)
                foreach (var channel in pdData.Where(c => c.Reflectogram != null && c.Reflectogram.Items.Count > 0))
                    SqlCommands.InsertDatSignalInfo(device.Id, blocks.Time.ToDbTime(device.TimeOffset), (ushort)channel.Number, 0);

                // Потом все остальных датчиков у которых включен замер
                foreach (var channel in pdData.Where(c => c.IsEnabled && c.MeasurementTrigger == MeasurementTriggerType.Enable))
                    SqlCommands.InsertDatSignalInfo(device.Id, blocks.Time.ToDbTime(device.TimeOffset), (ushort)channel.Number, 0);
                
                // Reached only after both insert passes. A channel that matches both filters above
                // has been passed to InsertDatSignalInfo once per pass.
                UpdateSensorTypes(pdData, device.Id);
            }
            catch
            {
                // Информация помогает, но не является критической
            }
        }

        /// <summary>
        /// Обновление типов каналов.
        /// </summary>
        /// <param name="data">Данные ЧР</param>
        /// <param name="deviceId">Уникальный номер устройства</param>
        public static void UpdateSensorTypes(IPdDevice<IComplexPulse> data, long deviceId)
        {
            // Works out one sensor type per channel, checking sources in order of priority. The
            // matrix's transport source data type comes first, then the matrix measurement type,
            // then each channel's own measurement type. Once a channel has a type, later sources
            // do not override it.
            var channelSensorTypes = new Dictionary<int, StatSensorType>();
            if (data.Matrix != null)
            {
                foreach (var matrix in data.Matrix)
                {
                    if (matrix.TransportMatrixSource != null)
                    {
                        // Only the listed data types are mapped here. For example, Temp, Humidity
                        // and TempCase all map to StatSensorType.Humidity. Any other data type
                        // falls through to the measurement-type mapping below.
                        switch ((DALNORIOMeasurementType)matrix.TransportMatrixSource.Header.DataType)
                        {
                            case DALNORIOMeasurementType.Ae: 
                                channelSensorTypes.Add(matrix.Channel, StatSensorType.Antenna);
                                continue;

                            case DALNORIOMeasurementType.AeUhv:
                                channelSensorTypes.Add(matrix.Channel, StatSensorType.SensorUhv);
                                continue;

                            case DALNORIOMeasurementType.Temp:
                            case DALNORIOMeasurementType.Humidity:
                            case DALNORIOMeasurementType.TempCase:
                                channelSensorTypes.Add(matrix.Channel, StatSensorType.Humidity);
                                continue;

                            case DALNORIOMeasurementType.Uhf:
                                channelSensorTypes.Add(matrix.Channel, StatSensorType.Uhf);
                                continue;

                            case DALNORIOMeasurementType.Taco:
                                channelSensorTypes.Add(matrix.Channel, StatSensorType.Taco);
                                continue;
                        }
                    }

                    // Reached only when the switch did not assign a type, so the matrix
                    // measurement type is the fallback.
                    if (!channelSensorTypes.ContainsKey(matrix.Channel)) 
                        AddSensorType(channelSensorTypes, matrix.Channel, matrix.MeasurementType);
                }
            }

            // Channels that already got a type from the matrix keep it, because AddSensorType
            // returns early for known channels.
            foreach (var channel in data)
                AddSensorType(channelSensorTypes, channel.Number, channel.MeasurementType);

            // The sensor table is left untouched when no channel could be typed.
            if (channelSensorTypes.Count > 0)
                SqlCommands.UpdateSensorTable(deviceId, channelSensorTypes);
        }

        /// <summary>
        /// Добавлить типы датчиков для указанных каналов.
        /// </summary>
        /// <param name="types">Допустимые типы датчиков</param>
        /// <param name="channel">Номер канала</param>
        /// <param name="mtype">Тип измерения</param>
        private static void AddSensorType(Dictionary<int, StatSensorType> types, int channel, MeasurementType mtype)
        {
            // The first type recorded for a channel wins.
            if (types.ContainsKey(channel))
                return;

            // CouplingCapacitor and PlugInLeader both become Taco, and Direct and NA both become
            // Antenna. A measurement type not listed here adds no entry, so that channel is not
            // sent to UpdateSensorTable.
            switch (mtype)
            {
                case MeasurementType.CouplingCapacitor:
                    types.Add(channel, StatSensorType.Taco);
                    return;

                case MeasurementType.Direct:
                    types.Add(channel, StatSensorType.Antenna);
                    return;

                case MeasurementType.DirectUhf:
                    types.Add(channel, StatSensorType.Uhf);
                    return;

                case MeasurementType.DirectExternal:
                    types.Add(channel, StatSensorType.SensorUhv);
                    return;

                case MeasurementType.Reflected:
                    types.Add(channel, StatSensorType.Humidity);
                    return;

                case MeasurementType.PlugInLeader:
                    types.Add(channel, StatSensorType.Taco);
                    return;

                case MeasurementType.NA:
                    types.Add(channel, StatSensorType.Antenna);
                    break;
            }
        }

        /// <summary>
        /// Results that are not Function73Result are ignored. The outer catch logs whatever
        /// escapes, including exceptions rethrown by the inner catch.
        /// </summary>
        private static void ExecuteAsync(IExecutionResult result, DeviceInfo device)
        {
            try
            {
                if (result is Function73Result data)
                {
                    // Сохранение конфигурации
                    if (data.Config != null && data.Config.Length > 0)
                    {
                        // The file-storage copy of the configuration is written before the
                        // database row.
                        if (ServerVariables.Factory.IsMsFileStorageEnabled)
                            MsFileTools.SaveConfig(data, device);

                        // The configuration row uses the current local time for both times and the
                        // configuration CRC in the type position.
                        SqlCommands.SaveSignal(device.Id, DateTime.Now, DateTime.Now, data.ConfigCrc, 0, data.Config, true);
                    }

                    // Only block results continue to caching and dataset saving; a
                    // configuration-only result stops after the step above.
                    if (data is Function73ResultBlocks blocks)
                    {
                        // The blocks are cached before the wrapper block is unpacked.
                        SetBlockCache(device, blocks.Blocks);

                        // Сохранение блоков
                        // В некоторых измерителях (GIS-DM/MDR/СDR) еще сохраняем блоки замеров.
                        if (blocks.Blocks.Count == 1 && blocks.Blocks[0].Type == 32767)
                            ExtractDeviceMeasurement(blocks, device);

                        // Сохранение информации о датчиках
                        SaveDatSignalsInfo(blocks, device);

                        // Сохранение значений датчиков ( П4 всегда, иначе если первый не сохранен, то не сохраняем и остальныне )
                        bool saved = false;

                        // Starts at the current time so the catch below still has a value if
                        // ToDbTime throws.
                        var recTime = DateTime.Now;
                        try
                        {
                            recTime = data.Time.ToDbTime(device.TimeOffset);
                            // If the time is rejected, nothing else happens. No file copy, dataset
                            // row, last-signal update or PRPD table is written, and nothing is
                            // logged.
                            if (BaseItemProcessor.CanAcceptTime(recTime))
                            {
                                if (ServerVariables.Factory.IsMsFileStorageEnabled)
                                    MsFileTools.SaveBlocks(blocks, device, recTime);

                                // The start time defaults to the record time. It is replaced only
                                // when a type 0 block exists, a handler is registered for the
                                // device type, and its header parses.
                                var startTime = recTime;

                                // Время начала замера
                                var bTime = blocks.Blocks.FirstOrDefault(b => b.Type == 0);
                                if (bTime != null && bTime.Data != null)
                                {
                                    var handler = SignalHandlers.Items.GetHandlerByType(device.Type);
                                    if (handler != null)
                                    {
                                        var p = handler.GetHeaderData(bTime.GetData());
                                        if (p != null)
                                            startTime = p.StartTime.ToDbTime(device.TimeOffset);
                                    }
                                }

                                if (device.IgnoreSignalSave)
                                {
                                    // For devices with IgnoreSignalSave set, only an empty type
                                    // 512 row and the last signal time are written. The return
                                    // skips the PRPD step.
                                    saved = SqlCommands.SaveSignal(device.Id, recTime, startTime, 512, 0, new byte[0], false);
                                    SqlCommands.AppendLastSignalTime((uint)device.Id, recTime);
                                    return;
                                }
                                else
                                {
                                    // The single-row LZMA path needs three things: the 7zip
                                    // setting on, an optimizer registered for this device type,
                                    // and LZMAAllowed true. Otherwise every block is saved as its
                                    // own row.
                                    if (ServerVariables.Factory.Use7zip && DatasetOptimizer.GetOptimizer(device.Type, out var optimizer) && optimizer.LZMAAllowed)
                                    {
                                        byte[] lzma = null;

                                        if (ServerVariables.Factory.OptimizeDatasetSize)
                                        {
                                            // When size optimization is on, the optimizer's
                                            // repacked blocks are compressed, reading the
                                            // DeviceMeasurement.Block fields rather than the F73
                                            // ones.
                                            var optimized = optimizer.Optimize(blocks.Blocks, b => b.Data, b => b.Type, b => b.Archived);
                                            lzma = optimizer.LZMA(optimized, b => b.Data, b => b.Type, b => b.IsArchived);
                                        }
                                        else
                                        {
                                            lzma = optimizer.LZMA(blocks.Blocks, b => b.Data, b => b.Type, b => b.Archived);
                                        }

                                        // The whole dataset becomes one row of type 3. A null
                                        // result or a failed save leaves saved false, so the last
                                        // signal time is not updated.
                                        if (lzma != null)
                                            if (SqlCommands.SaveSignal(device.Id, recTime, startTime, 3, 0, lzma, false))
                                                saved = true;
                                    }
                                    else
                                    {
                                        // Saves one row per block and reports whether at least one
                                        // row was stored.
                                        saved = SaveBlocksGZip(device, blocks, recTime, startTime, saved);
                                    }
                                }

                                // Сохранение прореженного ЧР при необходимости
                                if (saved)
                                {
                                    // The last signal time and the background PRPD build both
                                    // depend on at least one row having been stored.
                                    SqlCommands.AppendLastSignalTime((uint) device.Id, recTime);

                                    // Сохранение таблиц ЧР ( при необходимости возможно перенести на клиента )
                                    if (ServerVariables.Factory.SavePrpdTable)
                                        Task.Factory.StartNew(CreateTablePRPD,
                                                              new Tuple<DeviceInfo, Function73ResultBlocks, DateTime>(device, blocks, recTime)
                                                             );
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            // Once data is partly stored, the error goes to the outer catch. That
                            // catch only logs, so the skip handling below does not run.
                            if (saved)
                                throw exc;

                            // Ошибки первого блока - скип всего датасета
                            ServerLog.Instance.Write($"Save BLOCK error: {exc.Message}", ServerLogType.DataRead, ServerLogGroup.Error, device.UniqueId);
                            ServerLog.Instance.Write("Skipping corrupted dataset!", ServerLogType.DataRead, ServerLogGroup.Message, device.UniqueId);
                            // Records one minute past recTime as the last signal time. If the
                            // failure came from ToDbTime, recTime is still the current-time
                            // default.
                            SqlCommands.AppendLastSignalTime((uint) device.Id, recTime.AddMinutes(1));
                            ServerLog.Instance.Write("Corrupted dataset skipped!", ServerLogType.DataRead, ServerLogGroup.Message, device.UniqueId);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                ServerLog.Instance.Write($"Save signal error: {exc.Message}", ServerLogType.DataRead, ServerLogGroup.Error, device.UniqueId);
            }
        }

        /// <summary>
        /// Выполнить разморозку блоков измерения
        /// </summary>
        /// <param name="blocks"></param>
        /// <param name="device"></param>
        private static void ExtractDeviceMeasurement(Function73ResultBlocks blocks, DeviceInfo device)
        {
            try
            {
                // The single type 32767 block carries a UTF-8 text serialization of a whole
                // DeviceMeasurement. Its inner blocks replace the wrapper in place and are marked
                // as not archived. If deserialization fails or yields no blocks, the wrapper block
                // stays and is saved as it is.
                var dm = Encoding.UTF8.GetString(blocks.Blocks[0].Data).StringDeserializeAs<DeviceMeasurement>();
                if (dm != null && dm.Blocks.Count > 0)
                {
                    blocks.Blocks.Clear();
                    foreach (var b in dm.Blocks)
                        blocks.Blocks.Add(new F73Block(b.GetData(), b.Type, false));
                }
            }
            catch (Exception exc)
            {
                ServerLog.Instance.Write($"Extract signal error: {exc.Message}", ServerLogType.DataRead, ServerLogGroup.Error, device.UniqueId);
            }
        }

        /// <summary>
        /// Сохранение блоков измерений в базу данных.
        /// </summary>
        /// <param name="device">Устройство</param>
        /// <param name="blocks">Блоки измерения</param>
        /// <param name="saveTime">Время сохранения описателя</param>
        /// <param name="startTime">Время измерения</param>
        /// <param name="saved">Флаг начала сохранения</param>
        /// <returns></returns>
        private static bool SaveBlocksGZip(DeviceInfo device, Function73ResultBlocks blocks, DateTime saveTime, DateTime startTime, bool saved)
        {
            // Each block becomes its own row, with 1 or 0 recording whether its data is archived.
            // A saved flag that is already true stays true even if every save here fails.
            foreach (var block in blocks.Blocks)
            {
                if (SqlCommands.SaveSignal(device.Id, saveTime, startTime, block.Type, block.Archived ? 1 : 0, block.Data, true))
                    saved = true;
            }

            return saved;
        }

        /// <summary>
        /// Построение и сохранение таблиц PRPD
        /// </summary>
        /// <param name="state">Устройство, блоки измерения и время сохранения</param>
        private static void CreateTablePRPD(object state)
        {
            // Runs on a task started by ExecuteAsync. Any other state object is ignored. Errors
            // are logged with the full exception text, because nothing waits on this task.
            if (state is Tuple<DeviceInfo, Function73ResultBlocks, DateTime> args)
            {
                try
                {
                    var pdData = DefaultHandlers.Items.GetSignalsNoError(args.Item1.Type, args.Item2.Blocks);
                    if (pdData == null)
                        return;

                    // Stores each PRPD table as a device parameter, keyed by the table's channel,
                    // at the dataset's record time.
                    foreach (var table in TablePRPD.Create(pdData as PdChannelCollection<IComplexPulse>))
                        SqlCommands.SaveDeviceParameter(args.Item1.Id, table.Header.Channel, 0, args.Item3, table.ToByteArray());
                }
                catch (Exception exc)
                {
                    OutDebugMessage(exc, args.Item1);
                }
            }
        }

        private static void OutDebugMessage(Exception exc, DeviceInfo device)
        {
            // The device may be null, in which case the log entry has no unique id.
            ServerLog.Instance.Write($"F73PP: {exc}", ServerLogType.DataRead, ServerLogGroup.Error, device?.UniqueId);
        }
    }
}
