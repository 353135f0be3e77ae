using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace JalvaRel.Server.Routes
{
    class RouteProcessorV1 : IRouteProcessor
    {
        private const int MAX = 10000;
        public const string POINTSEPARATOR = "/";
        private static readonly Encoding encoding = Encoding.GetEncoding("Windows-1251");

        //((".+?")|('.+?'))
        private const string B_REGEX = "((\".+?\")|('.+?'))";

        //(\d+) (\d+);
        private const string REGEX = "(\\d+) (\\d+);";

        public virtual int Version => 0;

        public virtual void Delete(Modbus.Device.ModbusMaster master, byte address, Route route)
        {
            string res = Send(master, address, string.Format("CLEARROUTE {0};", route.Name));
            for (int i = 0; i < 16; i++)
            {
                var resAnswer = Send(master, address, "BUSY ?;");
                if (resAnswer.IsError())
                    return;

                if (resAnswer.Contains("0"))
                    return;

                Thread.Sleep(200);
            }
        }

        public virtual void Save(Modbus.Device.ModbusMaster master, byte address, Route route)
        {
            string res = Send(master, address, string.Format("NEWROUTE {0};", route.Name));
            if (res.IsError())
                throw new Exception(res);

            
            foreach(var point in route.GetInternalPoints())
            {
                 res = Send(master, address, string.Format("ADDPOINT {0};", point.ActualName));
                if (res.IsError())
                    throw new Exception(res);
            }
 
            res = Send(master, address, "SAVEROUTE;");
            if (res.IsError())
                throw new Exception(res);
        }

        public virtual RouteList GetRouteList(Modbus.Device.ModbusMaster master, byte address, bool routesOnly)
        {
            RouteList list = new RouteList();
            
            for(int i = 1; i < MAX; i++)
            {
                var route = LoadRoute(master, address, i, routesOnly);
                if (route == null)
                    break;

                if(!string.IsNullOrEmpty(route.Name))
                    list.Routes.Add(route);
            }
            return list;
        }
        
        public virtual Route LoadRoute(Modbus.Device.ModbusMaster master, byte address, int i, bool routesOnly, string roure = null)
        {
            var command = string.IsNullOrEmpty(roure) ? i.ToString() : roure;
            var cmd = "LOADROUTEN";
            if(!string.IsNullOrEmpty(roure))
            {
                cmd = "LOADROUTE";
            }

            string command1 = string.Format("{0} {1};", cmd, command);
            string res = Send(master, address, command1);
            
            if (res.IsError())
                return null;

            Route route = new Route()
            {
                Index = i,
                IsSaved = true
            };

            for (int j = 0; j < MAX; j++)
            {
                string point = Send(master, address, "NEXTPOINT;");
                if (point.IsError())
                    break;

                if(j == 0)
                {
                    route.Name = point;
                }
                else
                {
                    if (routesOnly)
                        break;

                    var parts = Regex.Split(point, POINTSEPARATOR);

                    if (parts.Length > 0)
                    {
                        var pointO = route.CheckPoint(parts, j);

                        LoadPointParams(master, address, pointO);
                    }
                }
            }
            return route;
        }

        private static void LoadPointParams(Modbus.Device.ModbusMaster master, byte address, RoutePoint point)
        {
            for (int i = 1; i < MAX; i++)
            {
                string resp = Send(master, address, string.Format("GETPARAM \"{0}\";", i));
                if (resp.IsError())
                    break;

                var matches = Regex.Matches(resp, B_REGEX);
                if (matches.Count > 1)
                {
                    RoutePointParam p = new RoutePointParam
                    {
                        Key = i
                    };
                    p.Name = matches[0].Value.Replace("\"", string.Empty);
                    p.Value = matches[1].Value.Replace("\"", string.Empty);
                    point.Parameters.Add(p);
                }
            }
        }

        /// <summary>
        /// Сохранение 
        /// </summary>
        public virtual void SavePointParameters(Modbus.Device.ModbusMaster master, byte address, RoutePoint point)
        {
            string res = Send(master, address, string.Format("LOADROUTE {0};", point.Owner.Name));
            if (res.IsError())
                throw new Exception(res);

            res = Send(master, address, string.Format("LOADPOINT {0};", point.ActualName));
            if (res.IsError())
                throw new Exception(res);

            foreach (var param in point.Parameters.Items)
            {
                var command = string.Format("SETPARAM \"{0}\" \"{1}\";", param.Key, param.Value);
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
            ServerLog.Instance.Write("Router: " + exc.ToString(), ServerLogType.DataRead, ServerLogGroup.Error);
        }

        protected static string Send(Modbus.Device.ModbusMaster master, byte address, string command)
        {
            byte[] cmdB = encoding.GetBytes(command.Trim());
#if DEBUG
            OutDebugMessage(new Exception("CMD: " + encoding.GetString(cmdB)));
#endif
            Modbus.Message.UserStrFunctionData result = master.UserStrFunctionCode(address, cmdB);
            if (result == null)
                throw new Exception("Device is not responding!");

            string resp = encoding.GetString(result.CustomDataArray);
#if DEBUG
            OutDebugMessage(new Exception("Response: " + resp));
#endif

            if (string.IsNullOrEmpty(resp))
                throw new Exception("Empty response!");

            return resp;
        }
    }
}
