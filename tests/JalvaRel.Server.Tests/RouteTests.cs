/*
 * Saves, reads back, edits and deletes routes on a Modbus StandInDevice through RouteFactory. The
 * first test uses the text form of a version 0 device, the second the record form selected by two
 * registers. NewRoute builds a route tree from slash-separated paths, and Point finds a point by
 * its full path, so both tests compare what was saved with what the device returns.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using JalvaRel.Server.Routes;
using Modbus.Device;
using ModbusDevice;
using netExtensionLib.Xml;
using Xunit;

namespace JalvaRel.Server.Tests
{
    /// <summary>Routes to and from a portable device as the app's route windows and route sync call RouteFactory.</summary>
    public class RouteTests
    {
        static Route NewRoute(string name, params string[] paths)
        {
            var route = new Route { Name = name };
            for (int i = 0; i < paths.Length; i++)
                route.CheckPoint(paths[i].Split('/'), i + 1);
            return route;
        }

        /// <summary>
        /// Single throws unless exactly one point has that full path.
        /// </summary>
        static RoutePoint Point(Route route, string path) => route.GetAllInternalPoints().Single(p => p.ActualName == path);

        [Fact]
        public void TextRoutesAreSavedWithPointParametersReadBackAndDeleted()
        {
            using (var device = new StandInDevice(0, false))
            using (var master = ModbusIpMaster.CreateIp(new TcpClient("127.0.0.1", device.Port)))
            {
                var route = NewRoute("Маршрут 1", "Cell A/Bay 1", "Cell A/Bay 2", "Cell B");
                var bay = Point(route, "Cell A/Bay 2");
                // The point settings window edits a copy made through XML (as the folder attribute keeps the parameters).
                bay.Parameters = RoutePointParamList.Default3I().StringSerializeAs().StringDeserializeAs<RoutePointParamList>();
                // The default list has three parameters; keys 1 and 3 are then set.
                Assert.Equal(3, bay.Parameters.Items.Count);
                bay.Parameters[1] = "1";
                bay.Parameters[3] = "5";

                // As the route sync does for a version-0 device: the route, then each point with parameters.
                RouteFactory.Save(master, 1, route);
                RouteFactory.SavePointParameters(master, 1, bay);

                // No version registers are set, so the list is expected at version 0.
                var list = RouteFactory.GetRouteList(master, 1, false);
                Assert.Equal(0, list.Version);
                var read = Assert.Single(list.Routes);
                Assert.True(read.SameRoute(route));
                // Compared on keys 1 to 3; a point without saved parameters comes back with an
                // empty list.
                Assert.True(Point(read, "Cell A/Bay 2").Parameters.Same(bay.Parameters, 1, 2, 3));
                Assert.Empty(Point(read, "Cell B").Parameters.Items);
                Assert.True(RouteFactory.LoadRoute(master, 1, 0, false, route.Name).SameRoute(route));

                // After deletion the route list must be empty.
                RouteFactory.Delete(master, 1, route);
                Assert.Empty(RouteFactory.GetRouteList(master, 1, true).Routes);
                // Parameters of a route the device no longer has: the device's error comes back as an exception.
                var error = Assert.Throws<Exception>(() => RouteFactory.SavePointParameters(master, 1, bay));
                Assert.Contains("ERROR", error.Message);
            }
        }

        [Fact]
        public void BinaryRoutesAreSavedAsRecordsAndTheirPointParametersEditedByText()
        {
            using (var device = new StandInDevice(0, false))
            using (var master = ModbusIpMaster.CreateIp(new TcpClient("127.0.0.1", device.Port)))
            {
                // Route version 1 (register 32101), routes held as records (register 32000).
                device.DataStore.HoldingRegisters[32000 + 1] = 1;
                device.DataStore.HoldingRegisters[32101 + 1] = 1;
                var route = NewRoute("Route 2", "Hall/T1", "Hall/T2", "Yard");
                var t2 = Point(route, "Hall/T2");
                t2.Parameters = RoutePointParamList.Default3I();
                t2.Parameters[1] = "1";
                t2.Parameters[2] = "3";
                // A fourth parameter, key 4, goes beyond the default three.
                t2.Parameters.Add(new RoutePointParam { Key = 4, Value = "2" });

                // Two routes are saved, and the list is expected to return them in save order.
                RouteFactory.Save(master, 1, NewRoute("Route 1", "Gate"));
                RouteFactory.Save(master, 1, route);

                var list = RouteFactory.GetRouteList(master, 1, false);
                Assert.Equal(1, list.Version);
                Assert.Equal(new[] { "Route 1", "Route 2" }, list.Routes.Select(r => r.Name));
                var read = list.Routes[1];
                Assert.True(read.SameRoute(route));
                // The point tree is rebuilt from the paths: Hall holds T1 and then T2.
                Assert.Equal(new[] { "T1", "T2" }, Point(read, "Hall").Subs.Select(p => p.Name));
                Assert.True(Point(read, "Hall/T2").Parameters.Same(t2.Parameters));

                // Only key 3 changes, and a reload by name must show the new value.
                t2.Parameters[3] = "6";
                RouteFactory.SavePointParameters(master, 1, t2);
                Assert.Equal("6", Point(RouteFactory.LoadRoute(master, 1, 0, false, "Route 2"), "Hall/T2").Parameters[3]);

                // Deleting Route 2 leaves Route 1 as the only route.
                RouteFactory.Delete(master, 1, route);
                Assert.Equal("Route 1", Assert.Single(RouteFactory.GetRouteList(master, 1, true).Routes).Name);
            }
        }
    }
}
