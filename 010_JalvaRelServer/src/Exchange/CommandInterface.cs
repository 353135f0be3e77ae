/*
 * Runs user-defined groups of device commands on a background task, and converts the command set
 * to and from XML bytes. Process picks the groups that are due and takes device read locks on the
 * devices they address and on every device that shares a parallel key with one of them. It then
 * hands a device snapshot and the locked ids to ProcessAsync on a new task. ProcessAsync selects
 * the due groups again under the same monitor, runs each one through ExecuteOne and releases the
 * locks; failures go to the server log rather than being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JalvaRel.Server.DB;
using System.Collections.ObjectModel;
using netExtensionLib.Xml;
using System.Threading.Tasks;
using Modbus.Message;

namespace JalvaRel.Server.Exchange
{
    /// <summary>
    /// Представляет наборы команд
    /// </summary>
    public sealed class CommandInterface
    {
        /// <summary>
        /// Process-wide instance; the setter replaces the object that later callers of Factory get.
        /// </summary>
        public static CommandInterface Factory
        {
            get { return factory; }
            set { factory = value; }
        }

        private static CommandInterface factory = new CommandInterface();

        private readonly object _lock = new object();

        public const string DATA_KEY = "COMMANDINTARFACE";

        private const string LOGCATEGORY = "command";

        /// <summary>
        /// Set once the background task is queued and cleared when ProcessAsync finishes, so calls
        /// to Process made while a run is pending or active return at once.
        /// </summary>
        private bool _isProcessing = false;


        public void Process(List<DeviceInfo> devices)
        {
            // Checked before taking _lock, so a caller that finds a run in progress does not wait
            // on the monitor held by ProcessAsync.
            if (_isProcessing)
            {
                return;
            }

            lock (_lock)
            {
                try
                {
                    // A group is due only if it is enabled, has commands and its interval has
                    // passed since its last run; see CommandPool.GotToExecute.
                    var toExec = CommandGroups.Where(c => c.GotToExecute).ToArray();

                    if (toExec.Length == 0)
                    {
                        return;
                    }

                    // Example: a due command targets device 5, devices 5 and 6 share parallel key
                    // "COM1" and device 7 uses "COM2". Then toLockIds is {5}, parallelKeysToLock
                    // is {"COM1"} and lockIds is {5, 6}, so device 6 is held too.
                    var toLockIds = toExec.SelectMany(e => e.Commands).Select(c => c.DeviceId).Distinct().ToArray();
                    var parallelKeysToLock = GetParallelKeys(devices, toLockIds).ToArray();
                    var lockIds = toLockIds.Concat(devices.Where(d => parallelKeysToLock.Contains(d.ParallelKey)).Select(d => d.Id)).Distinct().ToArray();

                    if (lockIds.Length == 0)
                    {
                        return;
                    }

                    // Blocks the caller until all the read locks are obtained; ProcessAsync
                    // releases the same ids.
                    DeviceReadLock.Factory.WaitMany(lockIds);

                    // The device list is copied to an array, so adding or removing devices in the
                    // caller's list later does not reach the worker.
                    Task.Factory.StartNew(ProcessAsync, new Tuple<DeviceInfo[], long[]>(devices.ToArray(), lockIds));
                    _isProcessing = true;
                }
                catch (Exception exc)
                {
                    OutDebugMessage(exc);
                }
            }
        }

        /// <summary>
        /// Joins the devices to the requested ids and returns the distinct ParallelKey of each
        /// match; an id with no device in the list adds nothing.
        /// </summary>
        private static IEnumerable<string> GetParallelKeys(IEnumerable<DeviceInfo> devices, long[] devicesToLock)
        {
            return devices.Join(devicesToLock, a => a.Id, b => b, (a, b) => a).Select(q => q.ParallelKey).Distinct();
        } 

        private void ProcessAsync(object state)
        {
            lock (_lock)
            {
                var arg = state as Tuple<DeviceInfo[], long[]>;

                if (arg != null)
                {
                    try
                    {
                        _isProcessing = true;

                        CommandPool[] toExec;
                        try
                        {
                            // The due groups are chosen again because time has passed since
                            // Process chose them.
                            toExec = CommandGroups.Where(c => c.GotToExecute).ToArray();
                        }
                        catch
                        {
                            // The locks taken in Process must be released if evaluation fails.
                            DeviceReadLock.Factory.Release(arg.Item2);
                            throw;
                        }

                        if (toExec.Length == 0)
                        {
                            // No group is due any more, so the locks are released without sending
                            // anything.
                            DeviceReadLock.Factory.Release(arg.Item2);
                            return;
                        }
                        try
                        {
                            foreach (var item in toExec)
                            {
                                ExecuteOne(arg.Item1, item);
                            }
                        }
                        catch (Exception exc)
                        {
                            OutDebugMessage(exc);
                        }
                        finally
                        {
                            DeviceReadLock.Factory.Release(arg.Item2);
                        }
                    }
                    catch (Exception exc)
                    {
                        OutDebugMessage(exc);
                    }
                    finally
                    {
                        // Cleared on every path through the try, which lets the next Process call
                        // schedule a run.
                        _isProcessing = false;
                    }


                }
            }
        }

        /// <summary>
        /// Runs one group's executable commands in order. After a blocking command ends with result
        /// true, later commands run only if they are marked IsFinally. A command whose DeviceId has
        /// no device in the list is skipped. LastTime is stamped in finally, so the group waits a
        /// full interval again even after a failure.
        /// </summary>
        private static void ExecuteOne(IEnumerable<DeviceInfo> devices, CommandPool item)
        {
            try
            {
                bool blocking = false;

                foreach (var cmd in item.Commands.Where(i => i.CanExecute))
                {
                    if (!blocking || cmd.IsFinally)
                    {
                        var device = devices.FirstOrDefault(d => d.Id == cmd.DeviceId);

                        if (device != null)
                        {
                            var result = false;

                            switch (cmd.Type)
                            {
                                // Sends the upper-cased command text as ASCII through a Modbus
                                // user string function and compares the reply with Response,
                                // ignoring case. result becomes true when a reply differs from
                                // Response or the send throws, and false when the reply matches.
                                // When no reply data comes, result keeps its value from the
                                // previous attempt.
                                case CommandType.F71:
                                    // Example with Retries 3 and RetryInterval 2: if no reply ever
                                    // matches, there are three sends, each followed by a 2000 ms
                                    // sleep, and result ends true. A match on the second send
                                    // stops the loop with result false. Retries 0 sends nothing.
                                    for (int i = 0; i < cmd.Retries; i++)
                                    {
                                        try
                                        {
                                            using (var master = DataStorageService.Current.CreateMorbusMaster(device, false))
                                            {
                                                var msg = master.UserStrFunctionCode(device.Address, System.Text.Encoding.ASCII.GetBytes(cmd.Command.ToUpperInvariant()));

                                                // With no expected Response the command is sent once
                                                // and result stays false, so it cannot set blocking.
                                                if (String.IsNullOrEmpty(cmd.Response))
                                                {
                                                    break; //Await not needed
                                                }
                                                else if (msg != null && msg.CustomDataArray != null && cmd.Response.ToUpperInvariant() == System.Text.Encoding.ASCII.GetString(msg.CustomDataArray).ToUpperInvariant())
                                                {
                                                    result = false;
                                                    break;
                                                }
                                                else if (msg != null && msg.CustomDataArray != null)
                                                {
                                                    result = true;
                                                }

                                                if (cmd.RetryInterval > 0)
                                                {
                                                    System.Threading.Thread.Sleep((int)cmd.RetryInterval * 1000);
                                                }
                                            }
                                        }
                                        catch (Exception exc)
                                        {
                                            if (cmd.RetryInterval > 0)
                                            {
                                                System.Threading.Thread.Sleep((int)cmd.RetryInterval * 1000);
                                            }

                                            // An exception from creating the master or from the
                                            // send counts as a wrong reply.
                                            result = true;
                                            OutDebugMessage(exc);
                                        }
                                    }
                                    break;
                                case CommandType.Read:
                                    ExecuteReadCommand(device);
                                    break;
                                case CommandType.ReadWith73:


                                    // The Parameter default of -1 means no block type is set, so
                                    // nothing is read.
                                    if (cmd.Parameter >= 0)
                                    {
                                        ExecuteReadCommand(device, cmd.Parameter, cmd.Size);
                                    }
                                    break;
                            }

                            // Only F71 sets result, so Read and ReadWith73 commands never make
                            // later commands skip.
                            if (cmd.IsBlocking && result)
                            {
                                blocking = true;
                            }

                            System.Threading.Thread.Sleep(50);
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
                item.LastTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Creates a reader for the device, optionally switched to monitoring block reads of the
        /// given type and size. It reads only when the database returns the device's last save time
        /// and config CRC, which are passed to the reader. A size of zero or less keeps the
        /// reader's own size.
        /// </summary>
        private static void ExecuteReadCommand(DeviceInfo device, int? monitoringDataType = null, int size = 0)
        {
            try
            {
                using (var rdr = ComplexReaderHelper.CreateReader(device))
                {
                    if (size > 0)
                    {
                        rdr.MonitoringDataSize = size;
                    }

                    if (monitoringDataType.HasValue)
                    {
                        rdr.ReadMonitoringData73 = true;
                        rdr.MonitoringDataType = monitoringDataType.Value;
                    }

                    DateTime saveTime;
                    int crc;

                    if (SqlCommands.GetLastSavetimeAndConfigCrc(device.Id, out saveTime, out crc))
                    {
                        rdr.Read(saveTime, crc);
                    }
                }
            }
            catch (Exception exc)
            {
                OutDebugMessage(exc);
            }
        }

        /// <summary>
        /// Only the exception message is logged, under the Commands type and the Error group.
        /// </summary>
        private static void OutDebugMessage(Exception exc)
        {
            ServerLog.Instance.Write(exc.Message, ServerLogType.Commands, ServerLogGroup.Error);
        }

        /// <summary>
        /// Группа команд
        /// </summary>
        public ObservableCollection<CommandPool> CommandGroups
        {
            get { return _commandGroups; }
            set { _commandGroups = value; }
        }

        /// <summary>
        /// Представляет интерфейс в виде байтов
        /// </summary>
        /// <returns>Байты</returns>
        public byte[] ToByteArray()
        {
            // Serializes this object with the netExtensionLib XML string serializer and encodes
            // the text as UTF-8; FromByteArray reverses both steps.
            return new UTF8Encoding(true).GetBytes(this.StringSerializeAs<CommandInterface>());
        }

        /// <summary>
        /// Создает интерфейс по байтам
        /// </summary>
        public static CommandInterface FromByteArray(byte[] data)
        {
            return new UTF8Encoding(true).GetString(data).StringDeserializeAs<CommandInterface>();
        }

        private ObservableCollection<CommandPool> _commandGroups = new ObservableCollection<CommandPool>();
    }
}
