using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using JalvaRel.IO;
using ModbusDevice;
using Privilix.Portable.Plugins;
using Xunit;

namespace Privilix.Portable.Tests
{
    /// <summary>
    /// The talk with a device over Modbus TCP that the windows and the device tree run through
    /// SettingsManager (type check, version and serial, clock read and set, configuration read and write), against the
    /// stand-in device on loopback.
    /// </summary>
    public class DeviceModbusTests
    {
        /// <summary>
        /// A device of the tree as the windows hand it on (the tree's nodes, PortableDevice and DeviceFolder, hold WPF
        /// types and do not load under Mono): its type and its connection.
        /// </summary>
        internal sealed class Device : IDeviceConnection
        {
            public Device(string deviceType, int port)
            {
                DeviceType = deviceType;
                SelectedConnection = new ConnectionSettings { Type = ConnectionSettings.ConnectionType.TCPIP, Host = "127.0.0.1", Port = port };
            }

            public string DeviceType { get; }

            public ConnectionSettings SelectedConnection { get; set; }

            public ConnectionSettings ValdConnection => SelectedConnection;

            public void SaveConnectionSettings()
            {
            }

            public void ResetConnectionName()
            {
            }
        }

        /// <summary>
        /// A device that takes the connection and never answers (the listener accepts in its backlog only).
        /// </summary>
        internal static TcpListener Silent()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return listener;
        }

        [Fact]
        public void DeviceIsTypeCheckedQueriedAndItsClockRead()
        {
            using (var stand = new StandInDevice(0, false, 1, "GIS-DM") { ClockOffset = TimeSpan.FromMinutes(10) })
            {
                stand.Texts["VER"] = "VER 3.7;";
                stand.Texts["SERIAL"] = "SERIAL 4711;";
                var device = new Device("GIS-DM", stand.Port);

                Assert.True(SettingsManager.CanHandleDeviceType(device));
                using (var master = SettingsManager.CreateMorbusMaster(device))
                {
                    Assert.Equal("VER 3.7;", SettingsManager.F71(device, master, "VER ?;"));
                    Assert.Equal("SERIAL 4711;", SettingsManager.F71(device, master, "SERIAL ?;"));
                    // The single-measurement window offers the quick mode from version 3.7 on.
                    Assert.True(new GisDmSingleProgressSingle().IsSupported(device, master, DataModel.StartSingleMode.SingleNoMemory));
                    stand.Texts["VER"] = "VER 3.6;";
                    Assert.False(new GisDmSingleProgressSingle().IsSupported(device, master, DataModel.StartSingleMode.SingleNoMemory));
                }

                // The clock check on connection finds the device 10 minutes ahead (it prompts from 5 on).
                Assert.InRange((SettingsManager.GetTimeChecked(device).Value - DateTime.Now).TotalMinutes, 9.9, 10.1);
                Assert.InRange((SettingsManager.GetTime(device) - DateTime.Now).TotalMinutes, 9.9, 10.1);
            }
        }

        [Fact]
        public void DeviceConfigurationIsReadAndWrittenBack()
        {
            // TDMM4PDv3's setup editor (005) is the configuration plug-in of the type, found beside the program.
            using (var stand = new StandInDevice(0, false, 1, "TDMM4PDv3"))
            {
                var config = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
                stand.Resources[Tuple.Create((ushort)1, (ushort)0, (ushort)0)] = config;
                stand.DataStore.HoldingRegisters[32001] = 1;
                stand.DataStore.HoldingRegisters[32003] = (ushort)config.Length;
                var device = new Device("TDMM4PDv3", stand.Port);

                Assert.Equal(config, SettingsManager.ReadConfig(device, out var actual));
                Assert.Null(actual);

                var changed = config.Select(b => (byte)(b ^ 0x5A)).ToArray();
                SettingsManager.WriteConfig(device, changed);
                Assert.Equal(changed, SettingsManager.ReadConfig(device, out actual));

                // A TDMM8OVM is handled as a TDMM4PDv3; its own type comes back for its editor.
                stand.Texts["DEVICETYPE"] = "DEVICETYPE TDMM8OVM;";
                Assert.Equal(changed, SettingsManager.ReadConfig(device, out actual));
                Assert.Equal("TDMM8OVM", actual);

                // No configuration present (the first word at 32000 is not 1): nothing to read.
                stand.DataStore.HoldingRegisters[32001] = 0;
                Assert.Null(SettingsManager.ReadConfig(device, out actual));
            }
        }

        [Fact]
        public void DeviceTypeReplyDecidesWhetherTheDeviceIsHandled()
        {
            using (var stand = new StandInDevice(0, false, 1, "CDR"))
            {
                stand.DataStore.HoldingRegisters[32001] = 1;
                Assert.False(SettingsManager.CanHandleDeviceType(new Device("GIS-DM", stand.Port)));
                // Case does not count; the USB check matches the reply it already has.
                Assert.True(SettingsManager.CanHandleDeviceType(new Device("cdr", stand.Port)));
                Assert.True(SettingsManager.CanHandleDeviceType("DEVICETYPE CDR;", new Device("CDR", 0)));
                // The configuration read refuses the device (with the program's WrongDevice text, which the resources
                // give only where WPF runs).
                Assert.ThrowsAny<Exception>(() => SettingsManager.ReadConfig(new Device("TDMM4PDv3", stand.Port), out _));

                // A device with an empty type reply is taken as compatible, but no configuration is read from it.
                stand.Texts["DEVICETYPE"] = "";
                Assert.True(SettingsManager.CanHandleDeviceType(new Device("GIS-DM", stand.Port)));
                Assert.Null(SettingsManager.ReadConfig(new Device("TDMM4PDv3", stand.Port), out _));
            }
        }

        [Fact]
        public void DeviceThatDoesNotAnswerFailsTheCalls()
        {
            var silent = Silent();
            try
            {
                var device = new Device("GIS-DM", ((IPEndPoint)silent.LocalEndpoint).Port);
                Assert.ThrowsAny<Exception>(() => SettingsManager.CanHandleDeviceType(device));
                Assert.ThrowsAny<Exception>(() => SettingsManager.GetTimeChecked(device));
            }
            finally
            {
                silent.Stop();
            }
        }
    }
}
