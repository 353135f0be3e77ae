using System;
using System.Net.Sockets;
using System.Text;
using JalvaRel.Server.DB;
using Modbus.Device;
using ModbusDevice;
using Xunit;

namespace JalvaRel.Server.Tests
{
    /// <summary>A portable device's clock read and set as the app's settings manager and GIS-DM browser call ClockSync.</summary>
    public class DeviceClockTests
    {
        [Fact]
        public void DeviceClockIsSetAndReadBackThenFutureDatasetsCleared()
        {
            using (var device = new StandInDevice(0, false))
            using (var master = ModbusIpMaster.CreateIp(new TcpClient("127.0.0.1", device.Port)))
            {
                var time = new DateTime(2026, 5, 6, 7, 8, 9);
                ClockSync.SetDateTime(1, time, "GISDM", master);
                var read = ClockSync.GetDateTime(1, "GISDM", master);
                Assert.NotNull(read);
                Assert.InRange((read.Value - time).TotalSeconds, 0, 5);

                master.UserStrFunctionCode(1, Encoding.ASCII.GetBytes(ClockSync.ClearDatasetsAfterCommand(time.AddMinutes(5))));
                Assert.Equal("CLEARFILESONDATE 20260506 071309;", device.Texts["CLEARFILESONDATE"]);
            }
        }

        [Fact]
        public void TimeRepliesThatDoNotParse()
        {
            // An error reply: no clock. A TIME reply in a wrong form: the link works, the year-2000 value no sync accepts.
            Assert.Null(ClockSync.FindTime("ERROR 002 Unknown command;"));
            Assert.Equal(new DateTime(2000, 1, 1), ClockSync.FindTime("TIME 2026 7;"));
        }
    }
}
