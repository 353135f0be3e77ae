// Stand-in for an instrument of the maker (e.g. a GIS-DM) on Modbus: a plain device on loopback that keeps its values
// in memory and returns what was set. Modbus TCP or RTU over TCP on 127.0.0.1:<port>.
//  - Registers, coils, inputs: DataStore (NModbus4 indexing: address a at index a + 1); masters write them with the
//    standard functions.
//  - Function 71 text commands "NAME args;": stored under NAME and echoed; "NAME ?;" answers what is stored under NAME
//    ("DEVICETYPE ?;" answers "DEVICETYPE <type>;" from the start), else "ERROR 002 Unknown command;".
//    The device clock runs from the host clock shifted by ClockOffset: "TIME ?;" answers "TIME yyyyMMdd HHmmss;",
//    "TIME yyyyMMdd HHmmss;" sets it (and keeps running from there).
//    "ADDDIR "name";" and "REMOVEDIR "name";" add and remove a folder (at most 32; "ERROR ..." for a name it has or
//    lacks); route commands: see DeviceRoutes.
//  - Function 72: the payload stored under (command, param1, param2); none stored: exception 2. Folder n (0-31) is
//    listed as command 28768, param1 n: its name.
//  - Function 73: resources stored under (command, param1, param2); a request with data writes it at Offset, one
//    without data reads up to Size bytes from Offset; a resource never set is empty. Routes: see DeviceRoutes.
//    The configuration is resource 1 (its presence and size in registers 32000 and 32002); one written to resource 2
//    is taken when its size (32 bits, high byte first) is written to resource 3.
//    Datasets (PdDatasets) are resources 4; "CLEAR;" drops them all. "SINGLE;" starts a measurement of MeasureTime:
//    "BUSY ?;" answers "BUSY 1;" until it ends, then a PD dataset of SinglePulses (if set) stamped with the device
//    clock is added.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Modbus;
using Modbus.Custom;
using Modbus.Data;
using Modbus.Device;

namespace ModbusDevice
{
    public class StandInDevice : IDisposable
    {
        // Byte for byte, so texts in any code page come back as they were sent.
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        private const ushort FolderCommand = 28768;
        private const int MaxFolders = 32;
        private readonly ModbusSlave _slave;
        private readonly string _deviceType;

        /// <summary>Port 0 takes a free port (see Port).</summary>
        public StandInDevice(int port, bool rtu, byte unitId = 1, string deviceType = "GISDM", int size = 65535)
        {
            _deviceType = deviceType;
            DataStore = new DataStore(size);
            Routes = new DeviceRoutes(DataStore, Resources);
            Texts["DEVICETYPE"] = $"DEVICETYPE {deviceType};";
            _slave = new ModbusSlave(unitId, DataStore)
            {
                UserStrFunction = request => Latin1.GetBytes(Answer(Latin1.GetString(request))),
                UserBinFunction = (command, param1, param2, data) =>
                    Binaries.TryGetValue(Tuple.Create(command, param1, param2), out var payload) ? payload : throw new SlaveException(72, 2),
                F73Function = Transfer
            };
            var listener = new TcpListener(IPAddress.Loopback, port);
            _slave.Listen(listener, rtu);
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public int Port { get; }

        public DataStore DataStore { get; }

        /// <summary>How far the device clock is ahead of the host clock (negative: behind).</summary>
        public TimeSpan ClockOffset { get; set; }

        public DateTime Clock => DateTime.Now + ClockOffset;

        public ConcurrentDictionary<string, string> Texts { get; } = new ConcurrentDictionary<string, string>();

        public ConcurrentDictionary<Tuple<ushort, ushort, ushort>, byte[]> Binaries { get; } = new ConcurrentDictionary<Tuple<ushort, ushort, ushort>, byte[]>();

        public ConcurrentDictionary<Tuple<ushort, ushort, ushort>, byte[]> Resources { get; } = new ConcurrentDictionary<Tuple<ushort, ushort, ushort>, byte[]>();

        public DeviceRoutes Routes { get; }

        /// <summary>How long a single measurement ("SINGLE;") runs.</summary>
        public TimeSpan MeasureTime { get; set; }

        /// <summary>The pulses (channel, ms, amplitude) of the PD dataset a single measurement makes (PdDatasets, in the
        /// layout of the device type); null: it makes none.</summary>
        public List<Tuple<int, double, float>> SinglePulses { get; set; }

        private DateTime? _measureEnd;

        /// <summary>SINGLE, BUSY while a measurement runs, and CLEAR; null for other commands.</summary>
        private string Measure(string name, string args, string command)
        {
            lock (Resources)
            {
                if (_measureEnd != null && Clock >= _measureEnd)
                {
                    if (SinglePulses != null)
                    {
                        var start = _measureEnd.Value - MeasureTime;
                        PdDatasets.Add(this, _measureEnd.Value, PdDatasets.Blocks(_deviceType, _slave.UnitId, start, SinglePulses));
                    }
                    _measureEnd = null;
                }
                switch (name)
                {
                    case "SINGLE" when args.Length == 0:
                        _measureEnd = Clock + MeasureTime;
                        return command;
                    case "BUSY":
                        return _measureEnd != null ? "BUSY 1;" : null;
                    case "CLEAR" when args.Length == 0:
                        foreach (var key in Resources.Keys.Where(k => k.Item1 == 4).ToList())
                        {
                            Resources.TryRemove(key, out _);
                        }
                        return command;
                    default:
                        return null;
                }
            }
        }

        private string Answer(string command)
        {
            command = command.Trim();
            var parts = command.TrimEnd(';').Split(new[] { ' ' }, 2);
            var name = parts[0].ToUpperInvariant();
            if (name == "TIME")
            {
                return Time(parts.Length > 1 ? parts[1].Trim() : "");
            }
            var args = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            if (name == "ADDDIR" || name == "REMOVEDIR")
            {
                return Folder(name == "ADDDIR", args.Trim('"')) ? command : "ERROR 006 Folder command failed;";
            }
            if (Measure(name, args, command) is string measured)
            {
                return measured;
            }
            if (Routes.TryAnswer(name, args, command, out var reply))
            {
                return reply;
            }
            if (parts.Length > 1 && parts[1].Trim() == "?")
            {
                return Texts.TryGetValue(name, out var text) ? text : "ERROR 002 Unknown command;";
            }
            Texts[name] = command;
            return command;
        }

        private bool Folder(bool add, string folder)
        {
            lock (Binaries)
            {
                var slots = Enumerable.Range(0, MaxFolders).Select(i => Tuple.Create(FolderCommand, (ushort)i, (ushort)0)).ToList();
                var slot = slots.FirstOrDefault(s => Binaries.TryGetValue(s, out var name) && Latin1.GetString(name) == folder);
                if (!add)
                {
                    return slot != null && Binaries.TryRemove(slot, out _);
                }
                var free = slots.FirstOrDefault(s => !Binaries.ContainsKey(s));
                if (slot != null || free == null)
                {
                    return false;
                }
                Binaries[free] = Latin1.GetBytes(folder);
                return true;
            }
        }

        private string Time(string argument)
        {
            if (argument == "?")
            {
                return $"TIME {Clock:yyyyMMdd HHmmss};";
            }
            if (!DateTime.TryParseExact(argument, "yyyyMMdd HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
            {
                return "ERROR 003 Bad argument;";
            }
            ClockOffset = time - DateTime.Now;
            return $"TIME {argument};";
        }

        private F73Data Transfer(F73Data request)
        {
            var key = Tuple.Create(request.Command, request.Param1, request.Param2);
            var reply = new F73Data(request.Command, request.Param1, request.Param2, request.Offset);
            lock (Resources)
            {
                var resource = Resources.TryGetValue(key, out var stored) ? stored : new byte[0];
                if (request.Data.Length > 0)
                {
                    var length = Math.Max(resource.Length, (int)request.Offset + request.Data.Length);
                    Array.Resize(ref resource, length);
                    request.Data.CopyTo(resource, (int)request.Offset);
                    Resources[key] = resource;
                    Routes.Written(request.Command);
                    ApplyConfig(request.Command);
                }
                else if (request.Offset > resource.Length)
                {
                    throw new SlaveException(73, 2);
                }
                else
                {
                    reply.Data = resource.Skip((int)request.Offset).Take((int)Math.Min(request.Size, int.MaxValue)).ToArray();
                }
                reply.Size = (uint)resource.Length;
            }
            return reply;
        }

        /// <summary>After a write to resource 3: the configuration written to resource 2 becomes resource 1.</summary>
        private void ApplyConfig(ushort command)
        {
            if (command != 3 || !Resources.TryGetValue(Tuple.Create((ushort)3, (ushort)0, (ushort)0), out var apply) || apply.Length < 4
                || !Resources.TryGetValue(Tuple.Create((ushort)2, (ushort)0, (ushort)0), out var written))
            {
                return;
            }
            var size = Math.Min(written.Length, (apply[0] << 24) | (apply[1] << 16) | (apply[2] << 8) | apply[3]);
            Resources[Tuple.Create((ushort)1, (ushort)0, (ushort)0)] = written.Take(size).ToArray();
            lock (DataStore.SyncRoot)
            {
                DataStore.HoldingRegisters[32001] = 1;
                DataStore.HoldingRegisters[32003] = (ushort)size;
            }
        }

        public void Dispose()
        {
            _slave.Dispose();
        }
    }
}
