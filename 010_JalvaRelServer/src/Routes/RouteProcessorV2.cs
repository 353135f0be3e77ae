/*
 * Reads and writes each route as one binary block through Modbus holding registers and the
 * complex-config transfer, instead of exchanging text commands point by point. A route is a flat
 * list of records, each a two-byte parent index, a length-prefixed Windows-1251 name and a
 * fixed-size info block, ended by 0xFFFF. Records are numbered by position, with the route's own
 * header record at 0. Saving therefore first renumbers points in pre-order, and loading rebuilds
 * the tree by matching parent numbers. Each point's info block maps to parameter keys 1 to 4.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using JalvaRel.Data;
using JalvaRel.IO.F73;

namespace JalvaRel.Server.Routes
{
    class RouteProcessorV2 : RouteProcessorV1
    {
        public override int Version => 1;

        public Encoding Encoding { get; } = Encoding.GetEncoding(1251);
        /// <summary>
        /// Number of bytes ParseRoutes reads for each record's info block.
        /// </summary>
        int parameterSize = Marshal.SizeOf(typeof(stRouteInfo));

        public override RouteList GetRouteList(Modbus.Device.ModbusMaster master, byte address, bool routesOnly)
        {
            var result = new RouteList()
            {
                Version = Version
            };

            // The four header registers are passed on to the complex-config read; work continues
            // only when the first equals 1.
            ushort[] headerData = master.ReadHoldingRegisters(address, 32000, 4);

            if (headerData.Length < 4)
                throw new ArgumentException();

            if (headerData[0] == 1)
            {
                ushort[] regRoute = master.ReadHoldingRegisters(address, 32102, 1);
                List<Route> routes = new List<Route>();
                // Route numbers run from 1 to the count read at 32102. Each is selected by writing
                // it to 32019, then that register is polled up to 16 times, 50 ms apart, until it
                // reads 0; loading continues even if it never clears.
                for(ushort i = 0; i < regRoute[0]; i++)
                {
                    ushort routeId = (ushort)(i + 1);
                    master.WriteMultipleRegisters(address, 32019, new ushort[] {routeId});
                    for (int j = 0; j < 16; j++)
                    {
                        ushort[] isLoading = master.ReadHoldingRegisters(address, 32019, 1);
                        if (isLoading.Length > 0)
                            if (isLoading[0] == 0)
                                break;
                        Thread.Sleep(50);
                    }

                    var size = GetRouteSize(master, address);

                    var r = LoadSingleRoute(master, address, headerData, routeId, size);
                    if(r != null)
                        routes.Add(r);
                }


                // Routes are returned sorted by name, not by device number.
                foreach (var r in routes.OrderBy(i => i.Name))
                    result.Routes.Add(r);
            }

            return result;
        }

        private static uint GetRouteSize(Modbus.Device.ModbusMaster master, byte address)
        {
            // Two registers are copied byte for byte into a uint in the machine's byte order; on
            // little-endian hardware [0x0010, 0x0001] gives 0x00010010, i.e. 65552.
            var datalenght = master.ReadHoldingRegisters(address, 32103, 2);

            var databyte = new byte[4];
            Buffer.BlockCopy(datalenght, 0, databyte, 0, 4);

            return BitConverter.ToUInt32(databyte, 0);
        }

        private Route LoadSingleRoute(Modbus.Device.ModbusMaster master, byte address, ushort[] headerData, ushort routeId, uint size)
        {
            // Writes into the caller's header array, cutting the size to 16 bits, so in
            // GetRouteList the same array carries the latest route's size.
            headerData[2] = (ushort)size; //Размер

            byte[] routeconfig = Function73Reader.ReadComplexConfig(
                        address,
                        master,
                        new Modbus.Custom.F73Data(11, 0, 0, 0, new byte[0]),
                        headerData
                        , null);

            // The first parsed record is the route header: its text is the route name, and its
            // index 0 is the parent of top-level points.
            var routes = ParseRoutes(routeconfig);

            if (routes.Count > 0)
            {
                var r = new Route
                {
                    Name = routes[0].Item3,
                    Index = routeId
                };

                routes.RemoveAt(0);

                AppendPoints(routes, r, null, 0);

                return r;
            }
            return null;
        }

        private static void AppendPoints(List<Tuple<int, int, string, stRouteInfo>> source, Route route, RoutePoint point, int id)
        {
            // Matching records are copied with ToArray before the loop because matched ones are
            // removed from source; children are ordered by name, not by their stored order.
            foreach (var item in source.Where(i => i.Item2 == id).ToArray().OrderBy(i => i.Item3))
            {
                var info = item.Item4;
                source.Remove(item);
                RoutePoint pointC = new RoutePoint(route, point)
                {
                    Name = item.Item3,
                    Index = item.Item1,
                    Order = info.order
                };

                // Key 1 stores channelMode minus one, the inverse of the plus one in AddItems.
                pointC.Parameters.Add(new RoutePointParam()
                {
                    Key = 1,
                    Value = (info.channelMode - 1).ToString()
                });

                pointC.Parameters.Add(new RoutePointParam()
                {
                    Key = 2,
                    Value = info.warning.ToString()
                });

                pointC.Parameters.Add(new RoutePointParam()
                {
                    Key = 3,
                    Value = info.alarm.ToString(),
                    
                });

                pointC.Parameters.Add(new RoutePointParam()
                {
                    Key = 4,
                    Value = info.order.ToString(),

                });

                if (point == null)
                    route.Points.Add(pointC);
                else
                    point.Subs.Add(pointC);

                // Recursing with the new record's position index finds its children, so the tree
                // is built depth first.
                AppendPoints(source, route, pointC, item.Item1);
            }
        }

        private List<Tuple<int, int, string, stRouteInfo>> ParseRoutes(byte[] routeConfig)
        {
            var list = new List<Tuple<int, int, string, stRouteInfo>>();
            using (MemoryStream m = new MemoryStream(routeConfig))
            {
                m.Position = 0;

                int index = 0;

                // Stops at the 0xFFFF end marker or when fewer than two bytes remain; each
                // record's position becomes its index.
                while (m.Position < m.Length - 1)
                {
                    byte[] p = new byte[2];
                    m.Read(p, 0, p.Length);
                    var parent = BitConverter.ToUInt16(p, 0);

                    if (parent == 0xFFFF)
                        break;

                    byte[] t = new byte[(byte)m.ReadByte()];
                    m.Read(t, 0, t.Length);
                    var text = Encoding.GetString(t);

                    var infob = new byte[parameterSize];
                    m.Read(infob, 0, infob.Length);
                    var info = infob.Deserialize<stRouteInfo>();

                    list.Add(new Tuple<int, int, string, stRouteInfo>(index, parent, text, info));

                    index++;

                }
            }
            return list;
        }

        public override Route LoadRoute(Modbus.Device.ModbusMaster master, byte address, int i, bool routesOnly, string roure = null)
        {
            // Register 0x7D00 is 32000, the same header that GetRouteList reads.
            ushort[] headerData = master.ReadHoldingRegisters(address,0x7D00, 4);

            if (headerData.Length < 4)
                throw new ArgumentException();

            var cmd = "LOADROUTE";

            string command1 = string.Format("{0} {1};", cmd, roure);
            // Selects the route by name. Unlike the base version, an error reply throws instead of
            // returning null, and the route is loaded with Index 0.
            string res = Send(master, address, command1);

            if (res.IsError())
                throw new Exception(res);

            uint size = GetRouteSize(master, address);
            return LoadSingleRoute(master, address, headerData, 0, size);
        }

        private void AddItem(MemoryStream stream, ushort parentId, string text, stRouteInfo parameters)
        {
            //ID
            stream.Write(BitConverter.GetBytes(parentId), 0, 2);

            //Length
            if (text.Length > 255)
                text = text.Substring(0, 255);

            // Names are cut to 255 characters first; Windows-1251 is single-byte, so the encoded
            // length fits in the one length byte.
            var stringLenght = Encoding.GetBytes(text);
            stream.Write(new[] { (byte)stringLenght.Length }, 0, 1);
            //Text
            stream.Write(stringLenght, 0, stringLenght.Length);

            //Параметры элемента: режим канала, предупреждающие и тревожные уровни, порядок
            var rt = parameters.Serialize();
            stream.Write(rt, 0, rt.Length);
        }

        private void AddItems(MemoryStream stream, IEnumerable<RoutePoint> points, ushort parentId)
        {
            // Missing, empty or unparsable values become 0, and the byte casts below keep only the
            // low byte of larger values, e.g. 300 becomes 44.
            ushort GetParam(RoutePoint p, int id)
            {
                try
                {
                    var valS = p.Parameters[id];
                    if (!string.IsNullOrEmpty(valS))
                        return Convert.ToUInt16(valS);
                    return 0;
                }
                catch
                {
                    return 0;
                }
            }

            foreach(var point in points)
            {
                var info = new stRouteInfo
                {
                    channelMode = (byte)(GetParam(point, 1) + 1),
                    warning = (byte)GetParam(point, 2),
                    alarm = (byte)GetParam(point, 3),
                    order = GetParam(point, 4)
                };

                AddItem(stream, parentId, point.Name, info);

                // Children carry this point's Index as their parent, so SetId must have run first
                // for Index to equal the record's position.
                AddItems(stream, point.Subs, (ushort)point.Index);
            }
        }

        /// <summary>
        /// Numbers points in pre-order starting after id: A with children B and C, then D, gives
        /// A=1, B=2, C=3, D=4, the same order AddItems writes them.
        /// </summary>
        static void SetId(IEnumerable<RoutePoint> points, ref int id)
        {
            foreach(var point in points)
            {
                ++id;
                point.Index = id;
                SetId(point.Subs, ref id);
            }
        }

        public override void Save(Modbus.Device.ModbusMaster master, byte address, Route route)
        {
            RouteList result = new RouteList()
            {
                Version = Version
            };

            var parameterLength = Marshal.SizeOf(typeof(stRouteInfo));

            ushort[] headerData = master.ReadHoldingRegisters(address, 32000, 4);

            // Returns without writing unless exactly four header registers come back and the first
            // is 1.
            if (headerData.Length != 4)
                return;

            if (headerData[0] == 1)
            {
                using (var ms = new MemoryStream())
                {
                    // The header record goes first so that it takes position 0, the parent number
                    // used for top-level points.
                    AddItem(ms, 0, route.Name, default(stRouteInfo));
                    int id = 0;
                    // Overwrites Index on every point of the passed route.
                    SetId(route.Points, ref id);

                    AddItems(ms, route.Points, 0);

                    ms.Write(BitConverter.GetBytes((ushort)65535), 0, 2);

                    var array = ms.ToArray();
                    uint size;

                    // The size reported by the write is passed on to the apply call.
                    Function73Reader.WriteComplexConfig(address, master, array, out size,
                        true, 12);
                    Function73Reader.ApplyComplexConfig(address, master, 
                        size, 0, true, 13);
                }
            }
        }
    }
}
