using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using JalvaRel.IO.Core;
using Modbus;
using Modbus.Custom;
using Modbus.Device;
using Modbus.Utility;

namespace JalvaRel.IO.F73
{
    /// <summary>
    /// Reads and writes the device resources that Modbus function 73 transfers in blocks (Modbus.Custom.F73Data): a
    /// resource is named by (command, param1, param2) and read or written from an offset.
    /// Resources the reader uses:
    /// <list type="bullet">
    /// <item>(1, 0, 0): the device configuration. Its CRC (ConfigCrc) is 0x10000 | the Modbus CRC-16 of the bytes, so a
    /// configuration row in dat_signals has a type above 65535.</item>
    /// <item>(4, 0, 0): the dataset index, 8 bytes an entry: device time (Unix seconds, 32 bits), dataset number
    /// (16 bits), block count (16 bits).</item>
    /// <item>(4, n, b): block b (from 0) of dataset n: type (32 bits), archived flag (1 byte), then the data.</item>
    /// </list>
    /// Numbers are high byte first.
    /// A dataset whose block the device refuses or gives too short is corrupt: ReadErrorHandler, when set, decides
    /// (ErrorHandlerAction); otherwise the read fails. With InfiniteRetries a transfer that fails on the line is tried
    /// again (after Error) until it passes or IsAborted, on a new master from ReconnectHandler when one is set.
    /// </summary>
    public class Function73Reader : ICustomReader<F73ExecutionCondition, Function73Result>
    {
        public const ushort ConfigCommand = 1;
        public const ushort DatasetCommand = 4;
        private const int DefaultBlockSize = 230;
        private const int IndexEntrySize = 8;
        private const int BlockHeaderSize = 5;
        private const int RetryPause = 1000;

        /// <summary>
        /// Bytes per transfer when above 0 (a server setting); otherwise DefaultBlockSize.
        /// </summary>
        public static int ForceBlockSize { get; set; }

        private static int BlockSize => ForceBlockSize > 0 ? ForceBlockSize : DefaultBlockSize;

        public event ReaderResultEventHandler Result;

        /// <summary>
        /// Part of the datasets of a command-4 read handed on so far (0 when it starts).
        /// </summary>
        public event EventHandler<F73ProgressEventArgs> ProgressChanged;

        /// <summary>
        /// A transfer failed and is tried again, or a dataset was corrupt and goes to ReadErrorHandler.
        /// </summary>
        public event ReaderErrorEventHandler Error;

        /// <summary>
        /// Decides about a corrupt dataset; null: the read fails with the error.
        /// </summary>
        public static Func<ErrorHandlerAction> ReadErrorHandler { get; set; }

        public int Priority { get; set; }

        /// <summary>
        /// Stops a read in progress (Execute then returns what it has handed on); cleared by the caller.
        /// </summary>
        public bool IsAborted { get; set; }

        public bool InfiniteRetries { get; set; }

        /// <summary>
        /// Makes a new master when a transfer failed on the line (with InfiniteRetries).
        /// </summary>
        public Func<ModbusMaster> ReconnectHandler { get; set; }

        /// <summary>
        /// The caller's master is not disposed when a new one replaces it.
        /// </summary>
        public bool KeepMasterAliveOnReconnect { get; set; }

        /// <summary>
        /// The master of the latest Execute (a reconnected one once replaced).
        /// </summary>
        public ModbusMaster CurrentMaster { get; private set; }

        public ExecutionState Execute(byte slaveAddress, IExecutionContext context, ModbusMaster master)
        {
            return Execute(slaveAddress, (F73ExecutionCondition)context, master);
        }

        /// <summary>
        /// Command 1: reads the configuration and hands it on (Result) when its CRC differs from ConfigCrc.
        /// Command 4: hands on each selected dataset newer than From (Result), oldest first; the state tells the time of
        /// the last and the bytes of all.
        /// </summary>
        public ExecutionState Execute(byte slaveAddress, F73ExecutionCondition context, ModbusMaster master)
        {
            var state = new ExecutionState();
            CurrentMaster = master;
            try
            {
                Execute(slaveAddress, context, state);
            }
            catch (OperationCanceledException) when (IsAborted)
            {
            }
            finally
            {
                if (CurrentMaster != master)
                {
                    CurrentMaster?.Dispose();
                }
            }
            return state;
        }

        private void Execute(byte slaveAddress, F73ExecutionCondition context, ExecutionState state)
        {
            Func<F73Data, F73Data> transfer = request => Transfer(slaveAddress, request);
            switch (context.Command73)
            {
                case ConfigCommand:
                    var config = ReadResource(transfer, ConfigCommand, 0, 0, null);
                    if (config.Length == 0)
                    {
                        return;
                    }
                    var crc = GetConfigCrc(config);
                    state.GotResult = true;
                    state.Time = DateTime.Now;
                    state.DataSize = config.Length;
                    state.IsResultNew = crc != context.ConfigCrc;
                    if (state.IsResultNew)
                    {
                        OnResult(new Function73Result { Time = state.Time, Config = config, ConfigCrc = crc });
                    }
                    return;
                case DatasetCommand:
                    var index = ReadIndex(transfer).OrderBy(e => e.Item1).ToList();
                    state.GotResult = index.Count > 0;
                    IEnumerable<Tuple<DateTime, ushort, ushort>> selected = index.Where(e => e.Item1 > context.From);
                    if (context.ReadSignalCase == ReadSignalCase.LastMeasure)
                    {
                        selected = selected.Skip(Math.Max(0, selected.Count() - 1));
                    }
                    var entries = selected.ToList();
                    ProgressChanged?.Invoke(this, new F73ProgressEventArgs(0));
                    for (int i = 0; i < entries.Count; i++)
                    {
                        var result = ReadDataset(transfer, entries[i], state, done => ProgressChanged?.Invoke(this, new F73ProgressEventArgs((i + done) / entries.Count)));
                        if (result == null)
                        {
                            return;
                        }
                        state.IsResultNew = true;
                        state.Time = entries[i].Item1;
                        state.BlockResult = result;
                        OnResult(result);
                    }
                    return;
                default:
                    throw new ArgumentException($"Function 73 command {context.Command73} is not read by Execute.");
            }
        }

        /// <summary>
        /// The blocks of an index entry; a corrupt dataset as ReadErrorHandler says: declared empty, read again, or
        /// null (Cancel).
        /// </summary>
        private Function73ResultBlocks ReadDataset(Func<F73Data, F73Data> transfer, Tuple<DateTime, ushort, ushort> entry, ExecutionState state, Action<double> progress)
        {
            while (true)
            {
                var result = new Function73ResultBlocks { Time = entry.Item1 };
                try
                {
                    for (ushort b = 0; b < entry.Item3; b++)
                    {
                        var bytes = ReadResource(transfer, DatasetCommand, entry.Item2, b, null);
                        if (bytes.Length < BlockHeaderSize)
                        {
                            throw new InvalidDataException($"Block {b} of dataset {entry.Item2} has {bytes.Length} bytes.");
                        }
                        result.Blocks.Add(new F73Block(bytes.Skip(BlockHeaderSize).ToArray(), (int)GetNumber(bytes, 0, 4), bytes[4] != 0) { SaveTime = entry.Item1 });
                        state.DataSize += bytes.Length - BlockHeaderSize;
                        progress((b + 1d) / entry.Item3);
                    }
                    return result;
                }
                catch (Exception ex) when ((ex is InvalidDataException || ex is SlaveException) && ReadErrorHandler != null)
                {
                    Error?.Invoke(this, new ReaderErrorEventArgs(ex));
                    switch (ReadErrorHandler())
                    {
                        case ErrorHandlerAction.Continue:
                            return new Function73ResultBlocks { Time = entry.Item1 };
                        case ErrorHandlerAction.Cancel:
                            return null;
                    }
                }
            }
        }

        /// <summary>
        /// Dataset times newer than from (and not after to) that the device holds, oldest first; none when abort is set.
        /// </summary>
        public List<DateTime> ReadSignalHeaders(byte slaveAddress, DateTime from, ModbusMaster master, ref bool abort, DateTime? to)
        {
            if (abort)
            {
                return new List<DateTime>();
            }
            return ReadIndex(request => master.F73FunctionCode(slaveAddress, request))
                .Select(e => e.Item1)
                .Where(t => t > from && (to == null || t <= to))
                .OrderBy(t => t)
                .ToList();
        }

        /// <summary>
        /// One block transfer on CurrentMaster; with InfiniteRetries a failure on the line is reported (Error) and tried
        /// again, on a new master when ReconnectHandler is set, until it passes or IsAborted.
        /// </summary>
        private F73Data Transfer(byte slaveAddress, F73Data request)
        {
            var callerMaster = CurrentMaster;
            while (true)
            {
                if (IsAborted)
                {
                    throw new OperationCanceledException();
                }
                try
                {
                    if (CurrentMaster == null)
                    {
                        CurrentMaster = ReconnectHandler();
                    }
                    return CurrentMaster.F73FunctionCode(slaveAddress, request);
                }
                catch (Exception ex) when (InfiniteRetries && IsLineError(ex))
                {
                    Error?.Invoke(this, new ReaderErrorEventArgs(ex));
                    for (int waited = 0; waited < RetryPause && !IsAborted; waited += 100)
                    {
                        Thread.Sleep(100);
                    }
                    if (ReconnectHandler != null)
                    {
                        if (CurrentMaster != callerMaster || !KeepMasterAliveOnReconnect)
                        {
                            CurrentMaster?.Dispose();
                        }
                        CurrentMaster = null;
                    }
                }
            }
        }

        private static bool IsLineError(Exception ex)
        {
            return ex is IOException || ex is TimeoutException || ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException;
        }

        private void OnResult(Function73Result result)
        {
            result.Master = CurrentMaster;
            Result?.Invoke(this, new ReaderResultEventArgs(result));
        }

        public static int GetConfigCrc(byte[] config)
        {
            var crc = ModbusUtility.CalculateCrc(config);
            return 0x10000 | crc[0] | (crc[1] << 8);
        }

        private static List<Tuple<DateTime, ushort, ushort>> ReadIndex(Func<F73Data, F73Data> transfer)
        {
            var bytes = ReadResource(transfer, DatasetCommand, 0, 0, null);
            var entries = new List<Tuple<DateTime, ushort, ushort>>();
            for (int i = 0; i + IndexEntrySize <= bytes.Length; i += IndexEntrySize)
            {
                var time = DateTimeOffset.FromUnixTimeSeconds(GetNumber(bytes, i, 4)).DateTime;
                entries.Add(Tuple.Create(time, (ushort)GetNumber(bytes, i + 4, 2), (ushort)GetNumber(bytes, i + 6, 2)));
            }
            return entries;
        }

        /// <summary>
        /// Reads a resource block by block: size bytes, or the whole resource when size is null.
        /// </summary>
        private static byte[] ReadResource(byte slaveAddress, ModbusMaster master, ushort command, ushort param1, ushort param2, uint? size)
        {
            return ReadResource(request => master.F73FunctionCode(slaveAddress, request), command, param1, param2, size);
        }

        private static byte[] ReadResource(Func<F73Data, F73Data> transfer, ushort command, ushort param1, ushort param2, uint? size)
        {
            var data = new List<byte>();
            uint total = size ?? uint.MaxValue;
            while (data.Count < total)
            {
                var request = new F73Data(command, param1, param2, (uint)data.Count) { Size = (uint)Math.Min(BlockSize, total - data.Count) };
                var reply = transfer(request);
                if (size == null)
                {
                    total = reply.Size;
                }
                if (reply.Data.Length == 0)
                {
                    break;
                }
                data.AddRange(reply.Data);
            }
            return data.ToArray();
        }

        /// <summary>
        /// Writes data to resource (command, param1, 0) block by block; returns the resource's size after the last write.
        /// </summary>
        internal static uint WriteResource(byte slaveAddress, ModbusMaster master, ushort command, ushort param1, uint offset, byte[] data)
        {
            uint resourceSize = 0;
            for (int done = 0; done < data.Length || done == 0; )
            {
                var part = data.Skip(done).Take(BlockSize).ToArray();
                resourceSize = master.F73FunctionCode(slaveAddress, new F73Data(command, param1, 0, offset + (uint)done, part)).Size;
                done += part.Length;
                if (part.Length == 0)
                {
                    break;
                }
            }
            return resourceSize;
        }

        /// <summary>
        /// Reads a device resource (e.g. the configuration, or a route) named by the command and parameters of
        /// request. With a header (the four registers the device shows from 32000), its third register is the size;
        /// otherwise the whole resource is read. progress gets the bytes read so far.
        /// </summary>
        public static byte[] ReadComplexConfig(byte slaveAddress, ModbusMaster master, F73Data request, ushort[] header, Action<int> progress = null)
        {
            uint? size = header != null && header.Length > 2 && header[2] > 0 ? header[2] : null;
            var data = ReadResource(slaveAddress, master, request.Command, request.Param1, request.Param2, size);
            progress?.Invoke(data.Length);
            return data;
        }

        /// <summary>
        /// Writes a configuration (or route) to the device resource of the command; size is the bytes written. With
        /// checkSize the device must report the resource at that size.
        /// </summary>
        public static void WriteComplexConfig(byte slaveAddress, ModbusMaster master, byte[] data, out uint size, bool checkSize, uint command)
        {
            var resourceSize = WriteResource(slaveAddress, master, (ushort)command, 0, 0, data);
            size = (uint)data.Length;
            if (checkSize && resourceSize < size)
            {
                throw new IOException($"Device holds {resourceSize} of {size} bytes written.");
            }
        }

        /// <summary>
        /// Tells the device to take the written configuration of the given size: the apply command carries the size
        /// (32 bits) at the offset.
        /// </summary>
        public static void ApplyComplexConfig(byte slaveAddress, ModbusMaster master, uint size, uint offset, bool checkSize, uint command)
        {
            var bytes = new[] { (byte)(size >> 24), (byte)(size >> 16), (byte)(size >> 8), (byte)size };
            var resourceSize = WriteResource(slaveAddress, master, (ushort)command, 0, offset, bytes);
            if (checkSize && resourceSize < offset + 4)
            {
                throw new IOException("Device did not take the apply command.");
            }
        }

        /// <summary>
        /// Reads size bytes of resource (command, param1, param2), or with data writes data there and returns what the
        /// device answers. Null when the device has nothing.
        /// </summary>
        public static byte[] CustomCommand(byte slaveAddress, ModbusMaster master, ushort param1, ushort param2, uint size, ushort command, byte[] data)
        {
            if (data != null)
            {
                var reply = master.F73FunctionCode(slaveAddress, new F73Data(command, param1, param2, 0, data));
                return reply.Data;
            }
            var bytes = ReadResource(slaveAddress, master, command, param1, param2, size);
            return bytes.Length > 0 ? bytes : null;
        }

        private static uint GetNumber(byte[] bytes, int offset, int length)
        {
            uint value = 0;
            for (int i = 0; i < length; i++)
            {
                value = (value << 8) | bytes[offset + i];
            }
            return value;
        }
    }
}
