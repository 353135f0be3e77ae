/*
 * Checks that ConnectionSettings builds a Modbus master that reaches a device. TCP settings are
 * taken through XmlSerializer and then used with both TCP and RTU framing. Default settings reach
 * the device only when the USBAdapter environment variable names it. A listener that never replies
 * gives a TimeoutException within ConnectionSettings.Timeout, and a port with nothing listening
 * fails in CreateModbusMaster itself.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Serialization;
using DRUsbNet;
using Modbus.Device;
using ModbusDevice;
using Xunit;

namespace JalvaRel.IO.Tests
{
    /// <summary>How Privilix Portable reaches a device: the settings of its connection.xml make the Modbus master.</summary>
    public class ConnectionSettingsTests
    {
        private static string Ask(ModbusMaster master, byte address, string command)
        {
            // Sends the ASCII command through the custom string function and returns the reply as
            // text.
            return Encoding.ASCII.GetString(master.UserStrFunctionCode(address, Encoding.ASCII.GetBytes(command)).CustomDataArray);
        }

        /// <summary>connection.xml as the device folder stores it, read back.</summary>
        private static ConnectionSettings ThroughXml(ConnectionSettings settings)
        {
            var serializer = new XmlSerializer(typeof(ConnectionSettings));
            using (var stream = new MemoryStream())
            {
                serializer.Serialize(stream, settings);
                // The stream is rewound after writing, or Deserialize would start reading at its
                // end.
                stream.Position = 0;
                return (ConnectionSettings)serializer.Deserialize(stream);
            }
        }

        [Theory]
        [InlineData(Protocol.ModbusTcp, false)]
        [InlineData(Protocol.ModbusRtu, true)]
        public void StoredTcpConnectionReachesTheDevice(Protocol protocol, bool rtu)
        {
            // Address 5 on the device matches the ModbusAddress of the settings below.
            using (var device = new StandInDevice(0, rtu, 5, "CDM45"))
            {
                var settings = ThroughXml(new ConnectionSettings
                {
                    Type = ConnectionSettings.ConnectionType.TCPIP,
                    Protocol = protocol,
                    Host = "127.0.0.1",
                    Port = device.Port,
                    ModbusAddress = 5
                });
                using (var master = settings.CreateModbusMaster())
                {
                    Assert.Equal("DEVICETYPE CDM45;", Ask(master, settings.ModbusAddress, "DEVICETYPE ?;"));
                }
            }
        }

        [Fact]
        public void UsbConnectionGoesThroughThePluggedAdapter()
        {
            using (var device = new StandInDevice(0, true, 1, "GISDM"))
            {
                // Default settings, with no type or host set, go through the USB adapter path.
                var usb = new ConnectionSettings();
                try
                {
                    // With no adapter variable, CheckUsbConnection is false. The master is still
                    // created, but its first request throws IOException.
                    Environment.SetEnvironmentVariable(USBAdapter.AdapterVariable, null);
                    Assert.False(ConnectionSettings.CheckUsbConnection());
                    using (var master = usb.CreateModbusMaster())
                    {
                        Assert.Throws<IOException>(() => Ask(master, usb.ModbusAddress, "DEVICETYPE ?;"));
                    }

                    // Setting the variable to the "host:port" of the device makes the same default
                    // settings reach it.
                    Environment.SetEnvironmentVariable(USBAdapter.AdapterVariable, "127.0.0.1:" + device.Port);
                    Assert.True(ConnectionSettings.CheckUsbConnection());
                    using (var master = usb.CreateModbusMaster())
                    {
                        Assert.Equal("DEVICETYPE GISDM;", Ask(master, usb.ModbusAddress, "DEVICETYPE ?;"));
                    }
                }
                finally
                {
                    // The variable is process-wide, so it is cleared even when an assert fails.
                    Environment.SetEnvironmentVariable(USBAdapter.AdapterVariable, null);
                }
            }
        }

        [Fact]
        public void DeviceThatDoesNotAnswerFailsWithinTheTimeout()
        {
            // Accepts the connection and never replies.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            var port = ((IPEndPoint)silent.LocalEndpoint).Port;
            try
            {
                var settings = new ConnectionSettings
                {
                    Type = ConnectionSettings.ConnectionType.TCPClient,
                    Host = "127.0.0.1",
                    Port = port
                };
                // The watch spans both creating the master and the failed request, so the range
                // from Timeout - 500 to twice Timeout covers connect time.
                var watch = Stopwatch.StartNew();
                using (var master = settings.CreateModbusMaster())
                {
                    Assert.Throws<TimeoutException>(() => Ask(master, 1, "DEVICETYPE ?;"));
                }
                Assert.InRange(watch.ElapsedMilliseconds, ConnectionSettings.Timeout - 500, ConnectionSettings.Timeout * 2);
            }
            finally
            {
                silent.Stop();
            }

            // Nothing listens on the port any more: the connection itself fails.
            var closed = new ConnectionSettings { Type = ConnectionSettings.ConnectionType.TCPIP, Host = "127.0.0.1", Port = port };
            // After Stop the port refuses connections. The TCPIP type connects while creating the
            // master, so the SocketException comes from CreateModbusMaster and not from a request.
            Assert.Throws<SocketException>(() => closed.CreateModbusMaster());
        }
    }
}
