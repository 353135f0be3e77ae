/*
 * Forwards route operations to one of two route processors, chosen by the version number the
 * device returns from holding register 32101. The choice is cached in static fields guarded by one
 * lock, so every master in the process shares that single cache slot.
 */
using Modbus.Device;
using Modbus.Utility;
using System;
using System.Linq;

namespace JalvaRel.Server.Routes
{
    public static class RouteFactory
    {
        static readonly IRouteProcessor[] processors = new IRouteProcessor[]
            {new RouteProcessorV1(), new RouteProcessorV2()};

        static int currentHsh = 0;
        static byte currentAddress = 0;
        static IRouteProcessor currentProcessor = null;
        static readonly object locker = new object();

        public const string POINTSEPARATOR = "/";

        /// <summary>
        /// Caches one processor for the last master and address seen, the master compared by hash code.
        /// Alternating between masters or addresses reads the version again on each switch.
        /// </summary>
        private static IRouteProcessor Get(ModbusMaster master, byte address)
        {
            lock (locker)
            {
                var hsh = master.GetHashCode();
                if (currentHsh == hsh && currentAddress == address && currentProcessor != null)
                {
                    return currentProcessor;
                }

                // The Modbus read happens while the lock is held, so concurrent callers wait for
                // it.
                var ver = GetVersion(master, address);
                currentHsh = hsh;
                currentAddress = address;
                // With no processor of that version, null is stored and returned; the next call
                // reads the version again because of the null check above, and the forwarding
                // methods below call into the result without checking it.
                currentProcessor = processors.FirstOrDefault(p => p.Version == ver);
                return currentProcessor;
            }
        }
        
        public static ushort GetVersion(ModbusMaster master, byte address)
        {
            // Reads one register; a reply with no values throws ArgumentException.
            var ver = master.ReadHoldingRegisters(address, 32101, 1);
            if(ver.Length == 0)
            {
                throw new ArgumentException();
            }

            return ver[0];
        }

        public static void Delete(ModbusMaster master, byte address, Route route)
        {
            Get(master, address).Delete(master, address, route);
        }

        public static void Save(ModbusMaster master, byte address, Route route)
        {
            Get(master, address).Save(master, address, route);
        }

        public static RouteList GetRouteList(ModbusMaster master, byte address, bool routesOnly)
        {
            return Get(master, address).GetRouteList(master, address, routesOnly);
        }

        /// <summary>
        /// roure is passed through unchanged to the selected processor.
        /// </summary>
        public static Route LoadRoute(ModbusMaster master, byte address, int i, bool routesOnly, string roure = null)
        {
            return Get(master, address).LoadRoute(master, address, i, routesOnly, roure);
        }

        public static void SavePointParameters(ModbusMaster master, byte address, RoutePoint point)
        {
            Get(master, address).SavePointParameters(master, address, point);
        }
    }
}
