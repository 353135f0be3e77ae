#define LOG_ALARMS
#define USE_STOPWATCH
#define LOG_ALL_SIGNALS
#define LOG_TCP_500MS

using System.Management;
using System.Net.Sockets;
using JalvaRel.Server.CustomProtocols;

namespace JalvaRel.Server.DB
{
    public enum DeviceErrorServiceMessageType
    {
        Ok = 0,
        GotErrors = 1,
        Disconnected = 2,
        // The names DeviceErrorService switches on: an answer at once (state 0 closes the alarm), no answer after
        // the connection-loss span.
        ConnectionLost = Ok,
        Ready = Disconnected
    }

    /// <summary>
    /// Explicit values keep each mode's number fixed when members are added.
    /// </summary>
    public enum DeviceQueryMode
    {
        RegularJalvarelAndModbus = 0,
        Iec608705104 = 1,
        Iec61850 = 2,
    }
}
