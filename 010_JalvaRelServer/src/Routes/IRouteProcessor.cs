/*
 * Route operations on a byte device address over a Modbus master. It lists or loads routes, saves
 * or deletes them, and saves point parameters.
 */
using Modbus.Device;

namespace JalvaRel.Server.Routes
{
    interface IRouteProcessor
    {
        int Version { get; }
        void Delete(ModbusMaster master, byte address, Route route);
        void Save(ModbusMaster master, byte address, Route route);
        RouteList GetRouteList(ModbusMaster master, byte address, bool routesOnly);
        void SavePointParameters(ModbusMaster master, byte address, RoutePoint point);
        Route LoadRoute(ModbusMaster master, byte address, int i, bool routesOnly, string roure = null);
    }
}
