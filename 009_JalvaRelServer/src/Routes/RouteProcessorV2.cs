/*
 * Reads and writes routes as one binary configuration block instead of per-point text commands.
 * Text commands are still used to select a route by name. A route is a flat list of records: a
 * 2-byte parent id, a 1-byte name length, the name, and a fixed-size stRouteInfo. The list ends
 * with 0xFFFF. Records are numbered by position, with the route header at 0, and a point names its
 * parent by that number. ParseRoutes and AppendPoints rebuild the tree from it, while SetId,
 * AddItems and AddItem produce it in the same depth-first order. Listing and saving happen only
 * when the first header register equals 1.
 */
using System;
using JalvaRel.IO.F73;
using JalvaRel.Data;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Modbus.Device;
using static JalvaRel.IO.F73.Function73Reader;

namespace JalvaRel.Server.Routes
{
	internal class RouteProcessorV2 : RouteProcessorV1
	{
		public override int Version => 1;
		public Encoding Encoding { get; } = Encoding.GetEncoding(1251);

		/// <summary>
		/// Byte size of each record's parameter block. Read and write both depend on it matching
		/// the struct's serialized size.
		/// </summary>
		private int parameterSize = Marshal.SizeOf(typeof(stRouteInfo));

		public override RouteList GetRouteList(ModbusMaster master, byte address, bool routesOnly)
		{
			var list = new RouteList { Version = Version };
			var headerData = master.ReadHoldingRegisters(address, 32000, 4);
			if (headerData.Length < 4)
				throw new ArgumentException();
			if (headerData[0] == 1)
			{
				var count = master.ReadHoldingRegisters(address, 32102, 1);
				var list2 = new List<Route>();
				// Selects each route by writing its 1-based id, then polls up to 16 times, 50 ms
				// apart, for the register to read 0. It proceeds to read the route even if 0 never
				// appears.
				for (ushort i = 0; i < count[0]; i++)
				{
					var id = (ushort) (i + 1);
					master.WriteMultipleRegisters(address, 32019, new ushort[] {id});
					for (var j = 0; j < 16; j++)
					{
						var r = master.ReadHoldingRegisters(address, 32019, 1);
						if (r.Length != 0 && r[0] == 0)
							break;
						Thread.Sleep(50);
					}

					var size = GetRouteSize(master, address);
					var item = LoadSingleRoute(master, address, headerData, id, size);
					if (item != null)
						list2.Add(item);
				}

				// Routes are returned sorted by name, not by device id.
				foreach (var i in list2.OrderBy(i => i.Name))
				{
					list.Routes.Add(i);
				}
			}

			return list;
		}

		private static uint GetRouteSize(ModbusMaster master, byte address)
		{
			var r = master.ReadHoldingRegisters(address, 32103, 2);
			var b = new byte[4];
			// Copies the two registers' memory into 4 bytes. On a little-endian machine, registers
			// 0x0010 and 0x0002 give 0x00020010, which is 131088.
			Buffer.BlockCopy(r, 0, b, 0, 4);
			return BitConverter.ToUInt32(b, 0);
		}
		
		private Route LoadSingleRoute(ModbusMaster master, byte address, ushort[] headerData, ushort routeId, uint size)
		{
			// Writes the size into the caller's header array in place, so the same array carries
			// each route's size into the read.
			headerData[2] = (ushort)size;
			var res = ReadComplexConfig(address, master, new Modbus.Custom.F73Data(11, 0, 0, 0, new byte[0]), headerData);
			var r = ParseRoutes(res);
			if (r.Count > 0)
			{
				var route = new Route
				{
					Name = r[0].Item3,
					Index = routeId
				};
				// The first record is the route header, holding its name. Only the remaining
				// records are points.
				r.RemoveAt(0);
				AppendPoints(r, route, null, 0);
				return route;
			}

			return null;
		}

		private static void AppendPoints(List<Tuple<int, int, string, stRouteInfo>> source, Route route, RoutePoint point, int id)
		{
			// Children are the records whose parent id equals id and are taken in name order, not
			// by their order field. ToArray lets records be removed from source while iterating.
			// Each removed record is then recursed into as a parent.
			foreach (var i in source.Where(i => i.Item2 == id).ToArray().OrderBy(i => i.Item3))
			{
				var ri = i.Item4;
				source.Remove(i);
				var np = new RoutePoint(route, point)
				{
					Name = i.Item3,
					Index = i.Item1,
					Order = ri.order
				};
				// Parameter keys 1–4 carry channel mode, warning, alarm and order. Channel mode is
				// stored one higher on the device, so a stored 3 reads as "2".
				np.Parameters.Add(new RoutePointParam {Key = 1, Value = (ri.channelMode - 1).ToString()});
				np.Parameters.Add(new RoutePointParam {Key = 2, Value = ri.warning.ToString()});
				np.Parameters.Add(new RoutePointParam {Key = 3, Value = ri.alarm.ToString()});
				np.Parameters.Add(new RoutePointParam {Key = 4, Value = ri.order.ToString()});
				if (point == null)
					route.Points.Add(np);
				else
					point.Subs.Add(np);
				AppendPoints(source, route, np, i.Item1);
			}
		}

		private List<Tuple<int, int, string, stRouteInfo>> ParseRoutes(byte[] routeConfig)
		{
			var rc = new List<Tuple<int, int, string, stRouteInfo>>();
			using (var ms = new System.IO.MemoryStream(routeConfig))
			{
				ms.Position = 0;
				var index = 0;
				// Stops at the 0xFFFF terminator or when fewer than two bytes remain. Each record
				// gets its position as index, with the header at 0.
				while (ms.Position < (ms.Length - 1))
				{
					var k1 = new byte[2];
					ms.Read(k1, 0, k1.Length);
					var k = BitConverter.ToUInt16(k1, 0);
					if (k == 0xFFFF)
						break;
					var l1 = (byte)ms.ReadByte();
					var n = new byte[l1];
					ms.Read(n, 0, n.Length);
					var name = Encoding.GetString(n);
					var r1 = new byte[parameterSize];
					ms.Read(r1, 0, r1.Length);
					var fb = r1.Deserialize<stRouteInfo>();
					rc.Add(new Tuple<int, int, string, stRouteInfo>(index, k, name, fb));
					index++;
				}
			}

			return rc;
		}

		public override Route LoadRoute(ModbusMaster master, byte address, int i, bool routesOnly, string roure = null)
		{
			var headerData = master.ReadHoldingRegisters(address, 32000, 4);
			if (headerData.Length < 4)
				throw new ArgumentException();
			// The index and routesOnly arguments are ignored here. The route is selected by name,
			// errors throw instead of returning null, and the result gets index 0.
			string commandType = "LOADROUTE";
			var command = $"{commandType} {roure};";
			var res = Send(master, address, command);
			if (res.IsError())
				throw new Exception(res);
			var size = GetRouteSize(master, address);
			return LoadSingleRoute(master, address, headerData, 0, size);
		}

		private void AddItem(System.IO.MemoryStream stream, ushort parentId, string text, stRouteInfo parameters)
		{
			stream.Write(BitConverter.GetBytes(parentId), 0, 2);
			// The name length is written as one byte, so names are cut to 255 characters.
			// Windows-1251 uses one byte per character, so this equals 255 bytes.
			if (text.Length > 255)
				text = text.Substring(0, 255);
			var bytes = Encoding.GetBytes(text);
			stream.Write(new byte[] { (byte)bytes.Length }, 0, 1);
			stream.Write(bytes, 0, bytes.Length);
			var b = parameters.Serialize();
			stream.Write(b, 0, b.Length);
		}

		private void AddItems(System.IO.MemoryStream stream, IEnumerable<RoutePoint> points, ushort parentId)
		{
			ushort GetParam(RoutePoint p, int id)
			{
				try
				{
					// Missing, empty or non-numeric parameters become 0. Conversion errors are
					// swallowed.
					var s = p.Parameters[id];
					if (!string.IsNullOrEmpty(s))
						return Convert.ToUInt16(s);
					return 0;
				}
				catch
				{
					return 0;
				}
			}

			foreach (var i in points)
			{
				var param = new stRouteInfo
				{
					channelMode = (byte)(GetParam(i, 1) + 1),
					warning = (byte)GetParam(i, 2),
					alarm = (byte)GetParam(i, 3),
					order = GetParam(i, 4)
				};
				AddItem(stream, parentId, i.Name, param);
				// Children reference this point's Index, which SetId has assigned to match the
				// point's position in the stream.
				AddItems(stream, i.Subs, (ushort)i.Index);
			}
		}

		private static void SetId(IEnumerable<RoutePoint> points, ref int id)
		{
			foreach (var i in points)
			{
				// Numbers points 1, 2, 3… depth-first in the same order AddItems writes them. For
				// points A with child A1, followed by B, this gives A=1, A1=2, B=3. A1 is written
				// with parent 1, matching the positions ParseRoutes will assign.
				id++;
				i.Index = id;
				SetId(i.Subs, ref id);
			}
		}

		public override void Save(ModbusMaster master, byte address, Route route)
		{
			var headerData = master.ReadHoldingRegisters(address, 32000, 4);
			// Saving silently does nothing when the header read is short or its first register is
			// not 1.
			if (headerData.Length != 4)
				return;
	
			if (headerData[0] == 1)
			{
				using (var ms = new System.IO.MemoryStream())
				{
					AddItem(ms, 0, route.Name, new stRouteInfo());
					var id = 0;
					SetId(route.Points, ref id);
					AddItems(ms, route.Points, 0);
					// Writes only the first two bytes of the integer, giving the FFFF terminator
					// that ParseRoutes stops on.
					ms.Write(BitConverter.GetBytes(0xFFFF), 0, 2);
					var buffer = ms.ToArray();
					WriteComplexConfig(address, master, buffer, out var bufferSize);
					ApplyComplexConfig(address, master, bufferSize);
				}
			}
		}
	}
}
