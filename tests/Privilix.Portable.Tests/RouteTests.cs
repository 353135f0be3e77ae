using System;
using System.IO;
using System.Linq;
using JalvaRel.IO;
using JalvaRel.Server.Routes;
using ModbusDevice;
using netExtensionLib.Xml;
using Privilix.Portable.DataModel;
using Xunit;

namespace Privilix.Portable.Tests
{
    /// <summary>
    /// Route point parameters kept with the point's folder and written to the device. The handlers
    /// (routePointParameters_Click, syncRoutes_Click, RoutePointOrderWindow) and DeviceFolder do not load under Mono;
    /// what they keep is the folder's attribute collection (attributes.xml), and what they call is 010's RouteFactory
    /// (its own calls are tested in tests/JalvaRel.Server.Tests/RouteTests.cs).
    /// </summary>
    public class RouteTests : IDisposable
    {
        private readonly string _file = Path.Combine(Path.GetTempPath(), "privilix-route-" + Guid.NewGuid().ToString("N") + ".xml");

        public void Dispose()
        {
            File.Delete(_file);
        }

        [Fact]
        public void PointParametersKeptInTheFolderAttributesAreWhatTheRouteSyncWritesToTheDevice()
        {
            // routePointParameters_Click: the edited parameters go into the point folder's attributes (SaveAttributes).
            var edited = RoutePointParamList.Default3I();
            edited[1] = "1";
            edited[3] = "5";
            var attributes = new FolderAttributeCollection();
            attributes.Set(FolderAttribute.ID, "Bay 2");
            attributes.Set(FolderAttribute.ROUTE_POINT, "2");
            attributes.Set(FolderAttribute.ROUTE_POINT_PARAMS, edited.StringSerializeAs<RoutePointParamList>());
            attributes.FileSerializeAs(_file);

            // The next start reads attributes.xml (LoadAttributes); the route sync builds the point from it (GetRoutes).
            var loaded = _file.FileDeserializeAs<FolderAttributeCollection>();
            var route = new Route { Name = "Cell A" };
            var point = route.CheckPoint(new[] { loaded.Get(FolderAttribute.ID) }, 1);
            point.Parameters = loaded.Get(FolderAttribute.ROUTE_POINT_PARAMS).StringDeserializeAs<RoutePointParamList>();

            // SyncRoutesAsync on a version-0 device: the route, then the parameters of each point that has them.
            using (var device = new StandInDevice(0, false))
            {
                var connection = new ConnectionSettings { Type = ConnectionSettings.ConnectionType.TCPIP, Host = "127.0.0.1", Port = device.Port };
                using (var master = connection.CreateModbusMaster())
                {
                    RouteFactory.Save(master, connection.ModbusAddress, route);
                    foreach (var p in route.GetInternalPoints().Where(p => p.Parameters.Items.Count > 0))
                    {
                        RouteFactory.SavePointParameters(master, connection.ModbusAddress, p);
                    }
                    var onDevice = RouteFactory.LoadRoute(master, connection.ModbusAddress, 0, false, route.Name);
                    Assert.True(onDevice.SameRoute(route));
                    Assert.True(onDevice.GetInternalPoints().Single().Parameters.Same(edited));
                }
            }
        }
    }
}
