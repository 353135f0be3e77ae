// Part of the stand-in device: the inspection routes a portable instrument keeps. A route is a name and a list of
// points ("A/B" paths), each point with numbered parameters. Both forms the instruments speak work on the same routes:
//  - text commands (function 71): NEWROUTE name; ADDPOINT path; SAVEROUTE; stores a route (a route of the same name is
//    replaced); CLEARROUTE name; removes it; BUSY ?; answers "BUSY 0;". LOADROUTEN n; (1-based) or LOADROUTE name;
//    loads a route; then NEXTPOINT; answers its name, then each point's path, then an error; GETPARAM "k"; answers
//    "k" "value" for the point last answered. LOADPOINT path; and SETPARAM "k" "value"; edit the loaded route, which
//    UPDATEROUTE; stores. Other replies echo the command; a failure answers "ERROR ...".
//  - binary (route version 1 in register 32101): register 32102 holds the route count; writing n to 32019 selects route n
//    (then 32019 reads 0), as LOADROUTE does; 32103-32104 hold the size of the selected route (low word first), whose
//    records are function-73 resource 11. A route written to resource 12 is stored when its size is written to
//    resource 13. Record: parent record (16 bit), name length (8 bit), name, channel mode, warning, alarm (8 bit),
//    order (16 bit), numbers low byte first; record 0 is the route, parent 0 a top point; parent 0xFFFF ends the list.
//    Parameters 1-4 of a point are channel mode - 1, warning, alarm and order.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Modbus.Data;

namespace ModbusDevice
{
    public class DeviceRoutes
    {
        private const ushort ReadResource = 11, WriteResource = 12, ApplyResource = 13;
        private const int SelectRegister = 32019, CountRegister = 32102, SizeRegister = 32103;
        private const string Error = "ERROR 004 Route command failed;";
        // Byte for byte, so names in any code page are kept as they were sent.
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        private class Point
        {
            public string Path;
            public SortedDictionary<int, string> Parameters = new SortedDictionary<int, string>();
        }

        private class Route
        {
            public string Name;
            public List<Point> Points = new List<Point>();

            public Route Clone() => new Route
            {
                Name = Name,
                Points = Points.Select(p => new Point { Path = p.Path, Parameters = new SortedDictionary<int, string>(p.Parameters) }).ToList()
            };
        }

        private readonly List<Route> _routes = new List<Route>();
        private readonly DataStore _dataStore;
        private readonly ConcurrentDictionary<Tuple<ushort, ushort, ushort>, byte[]> _resources;
        private Route _new, _loaded;
        private Point _point;
        private int _next;

        public DeviceRoutes(DataStore dataStore, ConcurrentDictionary<Tuple<ushort, ushort, ushort>, byte[]> resources)
        {
            _dataStore = dataStore;
            _resources = resources;
            // Raised while the slave holds SyncRoot, the lock that guards the routes too. 32019 reads 0 but right after
            // a write of it.
            dataStore.DataStoreWrittenTo += (sender, e) =>
            {
                if (e.ModbusDataType == ModbusDataType.HoldingRegister && e.StartAddress <= SelectRegister
                    && _dataStore.HoldingRegisters[SelectRegister + 1] != 0)
                {
                    var index = _dataStore.HoldingRegisters[SelectRegister + 1] - 1;
                    Publish(index < _routes.Count ? _routes[index] : null);
                    _dataStore.HoldingRegisters[SelectRegister + 1] = 0;
                }
            };
        }

        /// <summary>Answers a route text command; false for a command that is not about routes.</summary>
        public bool TryAnswer(string name, string args, string command, out string reply)
        {
            lock (_dataStore.SyncRoot)
            {
                reply = Answer(name, args, command);
                return reply != null;
            }
        }

        private string Answer(string name, string args, string command)
        {
            switch (name)
            {
                case "NEWROUTE":
                    _new = new Route { Name = args };
                    return command;
                case "ADDPOINT":
                    if (_new == null)
                        return Error;
                    _new.Points.Add(new Point { Path = args });
                    return command;
                case "SAVEROUTE":
                    if (_new == null)
                        return Error;
                    Store(_new);
                    _new = null;
                    return command;
                case "CLEARROUTE":
                    if (_routes.RemoveAll(r => r.Name == args) == 0)
                        return Error;
                    UpdateCount();
                    return command;
                case "BUSY":
                    return "BUSY 0;";
                case "LOADROUTEN":
                case "LOADROUTE":
                    var route = name == "LOADROUTE"
                        ? _routes.FirstOrDefault(r => r.Name == args)
                        : int.TryParse(args, out var n) && n >= 1 && n <= _routes.Count ? _routes[n - 1] : null;
                    if (route == null)
                        return Error;
                    Publish(route);
                    _loaded = route.Clone();
                    _point = null;
                    _next = 0;
                    return command;
                case "NEXTPOINT":
                    if (_loaded == null || _next > _loaded.Points.Count)
                        return "ERROR 005 No more points;";
                    if (_next++ == 0)
                        return _loaded.Name;
                    _point = _loaded.Points[_next - 2];
                    return _point.Path;
                case "GETPARAM":
                    var key = Quoted(args).Select(k => int.TryParse(k, out var v) ? v : -1).FirstOrDefault();
                    if (_point == null || !_point.Parameters.TryGetValue(key, out var value))
                        return Error;
                    return $"\"{key}\" \"{value}\"";
                case "LOADPOINT":
                    _point = _loaded?.Points.FirstOrDefault(p => p.Path == args);
                    return _point == null ? Error : command;
                case "SETPARAM":
                    var pair = Quoted(args);
                    if (_point == null || pair.Length != 2 || !int.TryParse(pair[0], out var k))
                        return Error;
                    _point.Parameters[k] = pair[1];
                    return command;
                case "UPDATEROUTE":
                    if (_loaded == null)
                        return Error;
                    Store(_loaded.Clone());
                    return command;
                default:
                    return null;
            }
        }

        private static string[] Quoted(string args)
        {
            return Regex.Matches(args, "\"(.*?)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        }

        /// <summary>Called after a function-73 write: an apply (resource 13) stores the route written to resource 12.</summary>
        public void Written(ushort command)
        {
            if (command != ApplyResource)
                return;
            _resources.TryGetValue(Tuple.Create(ApplyResource, (ushort)0, (ushort)0), out var apply);
            _resources.TryGetValue(Tuple.Create(WriteResource, (ushort)0, (ushort)0), out var written);
            if (apply == null || apply.Length < 4 || written == null)
                return;
            var size = (apply[0] << 24) | (apply[1] << 16) | (apply[2] << 8) | apply[3];
            var route = Parse(written.Take(size).ToArray());
            if (route != null)
            {
                lock (_dataStore.SyncRoot)
                    Store(route);
            }
        }

        private void Store(Route route)
        {
            var index = _routes.FindIndex(r => r.Name == route.Name);
            if (index < 0)
                _routes.Add(route);
            else
                _routes[index] = route;
            UpdateCount();
        }

        private void UpdateCount()
        {
            _dataStore.HoldingRegisters[CountRegister + 1] = (ushort)_routes.Count;
        }

        /// <summary>Makes the route the one read as resource 11 (none: empty).</summary>
        private void Publish(Route route)
        {
            var records = route == null ? new byte[0] : Records(route);
            _resources[Tuple.Create(ReadResource, (ushort)0, (ushort)0)] = records;
            _dataStore.HoldingRegisters[SizeRegister + 1] = (ushort)records.Length;
            _dataStore.HoldingRegisters[SizeRegister + 2] = (ushort)(records.Length >> 16);
        }

        private static byte[] Records(Route route)
        {
            using (var stream = new MemoryStream())
            {
                var indexes = new Dictionary<string, int>();
                Record(stream, 0, route.Name, null);
                foreach (var point in route.Points)
                {
                    // Parents come first; a point stored only by its path (text form) gets its parents made up.
                    var names = point.Path.Split('/');
                    for (int depth = 1; depth <= names.Length; depth++)
                    {
                        var path = string.Join("/", names.Take(depth));
                        if (indexes.ContainsKey(path))
                            continue;
                        var parent = depth == 1 ? 0 : indexes[string.Join("/", names.Take(depth - 1))];
                        Record(stream, parent, names[depth - 1], depth == names.Length ? point.Parameters : null);
                        indexes[path] = indexes.Count + 1;
                    }
                }
                stream.Write(new byte[] { 0xFF, 0xFF }, 0, 2);
                return stream.ToArray();
            }
        }

        private static void Record(Stream stream, int parent, string name, IDictionary<int, string> parameters)
        {
            int Parameter(int key) => parameters != null && parameters.TryGetValue(key, out var value) && int.TryParse(value, out var number) ? number : 0;
            var text = Latin1.GetBytes(name);
            var order = Parameter(4);
            var record = new byte[] { (byte)parent, (byte)(parent >> 8), (byte)text.Length }
                .Concat(text)
                .Concat(new[] { (byte)(Parameter(1) + 1), (byte)Parameter(2), (byte)Parameter(3), (byte)order, (byte)(order >> 8) })
                .ToArray();
            stream.Write(record, 0, record.Length);
        }

        private static Route Parse(byte[] records)
        {
            var paths = new List<string>();
            Route route = null;
            int position = 0;
            while (position + 2 <= records.Length)
            {
                var parent = records[position] | (records[position + 1] << 8);
                if (parent == 0xFFFF || position + 3 > records.Length)
                    break;
                var length = records[position + 2];
                if (position + 3 + length + 5 > records.Length)
                    return null;
                var name = Latin1.GetString(records, position + 3, length);
                var info = position + 3 + length;
                position = info + 5;
                if (route == null)
                {
                    route = new Route { Name = name };
                    paths.Add(name);
                    continue;
                }
                if (parent >= paths.Count)
                    return null;
                var path = parent == 0 ? name : paths[parent] + "/" + name;
                paths.Add(path);
                var point = new Point { Path = path };
                point.Parameters[1] = (records[info] - 1).ToString();
                point.Parameters[2] = records[info + 1].ToString();
                point.Parameters[3] = records[info + 2].ToString();
                point.Parameters[4] = (records[info + 3] | (records[info + 4] << 8)).ToString();
                route.Points.Add(point);
            }
            return route;
        }
    }
}
