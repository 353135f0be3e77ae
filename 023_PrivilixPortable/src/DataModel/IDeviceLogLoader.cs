/*
 * Browser extension that reads a device's text logs as one string over a connection.
 */
using JalvaRel.IO;

namespace Privilix.Portable.DataModel
{
    public interface IDeviceLogLoader : IDeviceMeasureBrowser
    {
        string LoadTextLogs(IDeviceConnection connection);
    }
}
