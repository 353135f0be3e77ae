/*
 * Runs periodic device command pools in the background while holding device read locks. Process is
 * called with the current device list and picks the pools that are due. It locks every device
 * their commands address plus all devices sharing a ParallelKey with them, then hands that lock
 * list to ProcessAsync on a task. ProcessAsync runs each due pool through ExecuteOne, which per
 * command sends an F71 string or triggers a read, and then releases the locks. The shared _lock
 * and the _isProcessing flag keep one batch running at a time, and ToByteArray/FromByteArray
 * persist the pools.
 */
using System;
using System.Collections.Generic;
using System.Text;
using netExtensionLib.Xml;

using System.Collections.ObjectModel;
using JalvaRel.Server.DB;
using ModbusStandard;
using System.Linq;
using System.Threading.Tasks;

namespace JalvaRel.Server.Exchange
{
    public sealed class CommandInterface
    {
        private const string LOGCATEGORY = "command";

        public const string DATA_KEY = "COMMANDINTARFACE";

        /// <summary>
        /// Shared instance, created with an empty pool list by the static field further down;
        /// assigning it replaces the instance that other code reaches here.
        /// </summary>
        public static CommandInterface Factory { get { return factory; } set { factory = value; } }

        private readonly object _lock = new object();

        private ObservableCollection<CommandPool> _commandGroups = new ObservableCollection<CommandPool> {};

        /// <summary>
        /// Set once a batch has been started and cleared by ProcessAsync when it ends; Process
        /// returns at once while it is set.
        /// </summary>
        private bool _isProcessing;

        #region CommandLogic

        public void Process(List<DeviceInfo> devices)
        {
            if (_isProcessing) return;
            lock (_lock)
            {
                try
                {
                    var dirtyItems = _commandGroups.Where(c => c.GotToExecute).ToArray();
                    if (dirtyItems.Length == 0) return;
                    uint[] devicesToLock = dirtyItems.SelectMany(e => e.Commands).Select(c => c.DeviceId).Distinct().ToArray();
                    var parallelKeysToLock = GetParallelKeys(devices, devicesToLock).ToArray();
                    // The lock set is every commanded device plus every device whose ParallelKey
                    // matches one of theirs. For example, commands for device 1 with key A also
                    // lock devices 4 and 7 if they carry key A.
                    uint[] locks = devicesToLock.Concat(devices.Where(d => parallelKeysToLock.Contains(d.ParallelKey)).Select(d => d.Id)).Distinct().ToArray();
                    if (locks.Length == 0) return;
                    // Waits for the read locks before starting the task; ProcessAsync releases
                    // exactly this array.
                    DeviceReadLock.Factory.WaitMany(locks);
                    // The task takes _lock as well, so it cannot begin before this method leaves
                    // the lock; its state is a copy of the device list plus the lock array.
                    Task.Factory.StartNew(ProcessAsync, new Tuple<DeviceInfo[], uint[]>(devices.ToArray(), locks));
                    _isProcessing = true;
                }
                catch (Exception e) { OutDebugMessage(e); return; }
            }
        }

        private static IEnumerable<string> GetParallelKeys(IEnumerable<DeviceInfo> devices, uint[] devicesToLock)
        {
            return devices.Join(devicesToLock, a => a.Id, b => b, (a, b) => a).Select(q => q.ParallelKey).Distinct();
        }

        private void ProcessAsync(object state)
        {
            lock (_lock)
            {
                var data = state as Tuple<DeviceInfo[], uint[]>;
                if (data != null)
                {
                    try
                    {
                        _isProcessing = true;
                        try
                        {
                            // Inside the try, so the locks are released when this throws or finds nothing.
                            var items = _commandGroups.Where(c => c.GotToExecute).ToArray();
                            // Pools are selected again here, so the set can differ from the one
                            // Process checked.
                            foreach (var item in items)
                            {
                                ExecuteOne(data.Item1, item);
                            }
                        }
                        catch (Exception e) { OutDebugMessage(e); return; }
                        finally
                        {
                            DeviceReadLock.Factory.Release(data.Item2);
                        }
                    }
                    catch (Exception e)
                    {
                        OutDebugMessage(e);
                        return;
                    }
                    finally
                    {
                        // Cleared in the outer finally so that the next Process call can start a
                        // batch even after an error.
                        _isProcessing = false;
                    }
                }
            }
        }

        private static void ExecuteOne(IEnumerable<DeviceInfo> devices, CommandPool item)
        {
            try
            {
                bool inError = false;
                foreach (var command in item.Commands.Where(i => i.CanExecute))
                {
                    // Once a blocking command has failed, the rest of the pool is skipped except
                    // commands marked IsFinally.
                    if (inError && command.IsFinally == false) continue;
                    var device = devices.FirstOrDefault(d => d.Id == command.DeviceId);
                    if (device == null) continue;
                    bool error = false;
                    switch (command.Type)
                    {
                        case CommandType.F71:
                            // Up to Retries attempts; zero retries sends nothing and leaves error
                            // false.
                            for (int i = 0; i < command.Retries; i++)
                            {
                                try
                                {
                                    using (var master = ComplexReader.CreateMorbusMaster(device, false))
                                    {
                                        var answer = master.UserStrFunctionCode(device.Address, Encoding.ASCII.GetBytes(command.Command.ToUpperInvariant()));
                                        // With no expected Response, one send counts as done
                                        // whatever comes back.
                                        if (string.IsNullOrEmpty(command.Response)) break;
                                        // The reply matches when its ASCII text equals Response
                                        // ignoring case; a match ends the retries with no error.
                                        if (answer != null && answer.CustomDataArray != null && (command.Response.ToUpperInvariant()) == Encoding.ASCII.GetString(answer.CustomDataArray).ToUpperInvariant())
                                        {
                                            error = false;
                                            break;
                                        }
                                        // A different reply marks an error and another attempt
                                        // follows; a null reply or missing data leaves error as it
                                        // was.
                                        if (answer != null && answer.CustomDataArray != null)
                                        {
                                            error = true;
                                        }
                                        // RetryInterval is in seconds and is slept after every
                                        // unmatched attempt, the last one included.
                                        if (command.RetryInterval > 0) System.Threading.Thread.Sleep((int)command.RetryInterval * 1000);
                                    }
                                }
                                catch (Exception err)
                                {
                                    if (command.RetryInterval > 0) System.Threading.Thread.Sleep((int)command.RetryInterval * 1000);
                                    error = true;
                                    OutDebugMessage(err);
                                }
                            }
                            break;
                        case CommandType.Read:
                            ExecuteReadCommand(device);
                            break;
                        case CommandType.ReadWith73:
                            // A Parameter below zero skips the read entirely.
                            if (command.Parameter >= 0)
                            {
                                ExecuteReadCommand(device, command.Parameter, command.Size);
                            }
                            break;
                    }
                    // Only commands flagged IsBlocking stop the pool on error; Read and ReadWith73
                    // commands never set error.
                    if (command.IsBlocking & error)
                    {
                        inError = true;
                    }
                    System.Threading.Thread.Sleep(50);
                }
            }
            catch (Exception e)
            {
                OutDebugMessage(e);
            }
            finally
            {
                // LastTime is set even when the pool failed, so GotToExecute waits a full Interval
                // before running it again.
                item.LastTime = DateTime.Now;
            }
        }

        private static void ExecuteReadCommand(DeviceInfo device, int? monitoringDataType = null, int size = 0)
        {
            try
            {
                using (var cr = ComplexReaderHelper.CreateReader(device))
                {
                    // Post-processors run synchronously inside Read.
                    cr.CanRunPostProcessorsAsync = false;
                    if (size > 0)
                    {
                        cr.MonitoringDataSize = size;
                    }
                    if (monitoringDataType.HasValue)
                    {
                        cr.ReadMonitoringData73 = true;
                        cr.MonitoringDataType = monitoringDataType.Value;
                    }
                    DateTime savetime;
                    int crcs;
                    // The read happens only when the device's last save time and config CRC are
                    // found; otherwise nothing is read.
                    if (SqlCommands.GetLastSavetimeAndConfigCrc(device.Id, out savetime, out crcs))
                    {
                        cr.Read(savetime, crcs);
                    }
                }
            }
            catch (Exception e)
            {
                OutDebugMessage(e);
            }
        }

        /// <summary>
        /// Writes only the exception message to the server log, under the commands type as an
        /// error.
        /// </summary>
        private static void OutDebugMessage(Exception exc)
        {
            ServerLog.Instance.Write(exc.Message, ServerLogType.Commands, ServerLogGroup.Error);
        }

        #endregion
        
        #region Properies

        public ObservableCollection<CommandPool> CommandGroups
        {
            get { return _commandGroups; }
            set { _commandGroups = value; }
        }

        #endregion

        #region Custom logic

        private static CommandInterface factory = new CommandInterface();

        #endregion

        #region Persistance

        /// <summary>
        /// Encodes the string produced by StringSerializeAs as UTF-8 bytes; FromByteArray decodes
        /// and deserializes the same form.
        /// </summary>
        public byte[] ToByteArray()
        {
            return new UTF8Encoding(true).GetBytes(this.StringSerializeAs());
        }

        public static CommandInterface FromByteArray(byte[] data)
        {
            return new UTF8Encoding(true).GetString(data).StringDeserializeAs<CommandInterface>();
        }

        #endregion
    }
}
