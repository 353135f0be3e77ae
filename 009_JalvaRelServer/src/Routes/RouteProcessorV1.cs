/*
 * Manages routes on a Modbus device through a text command protocol. Each command is encoded as
 * Windows-1251 and sent with a custom function code, and the text reply is checked for an error.
 * Routes are listed by index, loaded by stepping through NEXTPOINT replies, and saved by opening a
 * new route, adding points and committing. Point parameters are read one key at a time and written
 * back after the route and point have been selected. Every call depends on the device's current
 * route and point selection, so commands must be issued in the order shown.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Modbus.Device;

namespace JalvaRel.Server.Routes
{
	internal class RouteProcessorV1 : IRouteProcessor
	{
		/// <summary>
		/// Upper bound on loop counters for routes, points and parameter keys. Loops normally end
		/// earlier, at the first error reply.
		/// </summary>
		private const int MAX = 10000;
		/// <summary>
		/// Matches a quoted token in either double or single quotes, non-greedy. Two tokens are
		/// expected in a parameter reply: the name, then the value.
		/// </summary>
		private const string B_REGEX = "((\".+?\")|('.+?'))";
		private const string REGEX = @"(\d+) (\d+);";

		public virtual int Version => 0;
		private static readonly Encoding encoding = Encoding.GetEncoding("Windows-1251");
		public const string POINTSEPARATOR = "/";

		public virtual void Delete(ModbusMaster master, byte address, Route route)
		{
			Send(master, address, $"CLEARROUTE {route.Name};");
			// Polls the busy flag up to 16 times, 200 ms apart, so it gives up after about 3.2 s.
			// It returns early on an error reply or any reply containing "0". It never throws on
			// timeout.
			for (var i = 0; i < 16; i++)
			{
				var res = Send(master, address, "BUSY ?;");
				if (res.IsError())
					return;
				if (res.Contains("0"))
					return;
				Thread.Sleep(200);
			}
		}

		public virtual void Save(ModbusMaster master, byte address, Route route)
		{
			// The first error reply throws. A failure part way leaves the points already added in
			// place on the device.
			var res = Send(master, address, $"NEWROUTE {route.Name};");
			if (res.IsError())
			{
				throw new Exception(res);
			}

			foreach (var p in route.GetInternalPoints())
			{
				res = Send(master, address, $"ADDPOINT {p.ActualName};");
				if (res.IsError())
				{
					throw new Exception(res);
				}
			}
			res = Send(master, address, $"SAVEROUTE;");
			if (res.IsError())
			{
				throw new Exception(res);
			}
		}

		public virtual RouteList GetRouteList(ModbusMaster master, byte address, bool routesOnly)
		{
			var list = new RouteList();
			// Routes are probed by index from 1 upward. The first index that errors ends the scan,
			// and routes with empty names are skipped.
			for (var i = 1; i < MAX; i++)
			{
				var r = LoadRoute(master, address, i, routesOnly);
				if (r == null)
					break;
				if (!string.IsNullOrEmpty(r.Name))
					list.Routes.Add(r);
			}
			return list;
		}

		public virtual Route LoadRoute(ModbusMaster master, byte address, int i, bool routesOnly, string roure = null)
		{
			var id = string.IsNullOrEmpty(roure) ? i.ToString() : roure;
			// Selects by numeric index when no name is given, otherwise by name. The index i is
			// still recorded on the returned Route in both cases.
			var commandType = @"LOADROUTEN";
			if (!string.IsNullOrEmpty(roure))
			{
				commandType = "LOADROUTE";
			}
			var command = $"{commandType} {id};";
			var res = "";
			res = Send(master, address, command);
			if (res.IsError())
				return null;
			var route = new Route { Index = i, IsSaved = true };
			for (var j = 0; j < MAX; j++)
			{
				res = Send(master, address, "NEXTPOINT;");
				if (res.IsError())
					break;
				// The first NEXTPOINT reply is the route name, not a point. With routesOnly the
				// loop stops right after it.
				if (j == 0)
				{
					route.Name = res;
					continue;
				}
				if (routesOnly)
					break;
				var terms = Regex.Split(res, POINTSEPARATOR);
				if (terms.Length == 0)
					continue;
				var point = route.CheckPoint(terms, j);
				LoadPointParams(master, address, point);
			}
			return route;
		}

		private static void LoadPointParams(ModbusMaster master, byte address, RoutePoint point)
		{
			for (var k = 1; k < MAX; k++)
			{
				// Requests parameters by key 1, 2, 3 and so on until an error reply. A reply with
				// fewer than two quoted tokens skips that key without stopping.
				var r = Send(master, address, $"GETPARAM \"{k}\";");
				if (r.IsError())
					break;
				var matches = Regex.Matches(r, B_REGEX);
				if (matches.Count <= 1)
					continue;
				var np = new RoutePointParam { Key = k };
				// Only double quotes are stripped. For the reply "Mode" "2" this gives Name Mode
				// and Value 2, but single-quoted tokens keep their quotes.
				np.Name = matches[0].Value.Replace("\"", string.Empty);
				np.Value = matches[1].Value.Replace("\"", string.Empty);
				point.Parameters.Add(np);
			}
		}

		public virtual void SavePointParameters(ModbusMaster master, byte address, RoutePoint point)
		{
			// The route and then the point must be selected before SETPARAM. Parameters already
			// written stay on the device if a later command fails.
			var res = Send(master, address, $"LOADROUTE {point.Owner.Name};");
			if (res.IsError())
				throw new Exception(res);
			res = Send(master, address, $"LOADPOINT {point.ActualName};");
			if (res.IsError())
				throw new Exception(res);
			foreach (var r in point.Parameters.Items)
			{
				var command = $"SETPARAM \"{r.Key}\" \"{r.Value}\";";
				res = Send(master, address, command);
				if (res.IsError())
					throw new Exception(res);
			}
			res = Send(master, address, "UPDATEROUTE;");
			if (res.IsError())
				throw new Exception(res);
		}

		private static void OutDebugMessage(Exception exc)
		{
			ServerLog.Instance.Write($"Router: {exc}", ServerLogType.DataRead, ServerLogGroup.Error);
		}

		protected static string Send(ModbusMaster master, byte address, string command)
		{
			var data = encoding.GetBytes(command.Trim());
			var feedback = master.UserStrFunctionCode(address, data);
			// No reply and an empty reply both throw. Callers can therefore treat any returned
			// string as a real answer to pass to IsError.
			if (feedback == null)
			{
				throw new Exception(@"Device is not responding!");
			}

			var str = encoding.GetString(feedback.CustomDataArray);
			if (string.IsNullOrEmpty(str))
			{
				throw new Exception(@"Empty response!");
			}
			return str;
		}
	}
}
