/*
 * Browser extension that shows route point settings in a dialog returning a nullable bool, and
 * returns the folders whose routes must be updated.
 */
using System.Collections.Generic;
using System.Windows;
using JalvaRel.Server.Routes;

namespace Privilix.Portable.DataModel
{
    public interface IRouteSettings : IDeviceMeasureBrowser
    {
        bool? ShowRoutePointSessings(Window parent, RoutePoint point, string title);

        IEnumerable<DeviceFolder> HaveToUpdateRoutes(IEnumerable<DeviceFolder> folders);
    }
}
