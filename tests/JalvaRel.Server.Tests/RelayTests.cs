/*
 * Runs the server in a separate application domain with one simulated UniDAQ relay board and binds
 * relay 3 of card 0 to a Modbus item. It checks that the relay output is on while the polled value
 * is inside the band and off once the value leaves it. The test domain talks to the server only
 * through the ServerDomain proxy, and the domain is unloaded at the end.
 */
using System;
using System.Diagnostics;
using System.Threading;
using JalvaRel.Server.DB;
using ModbusDevice;
using Xunit;

namespace JalvaRel.Server.Tests
{
    public class RelayTests
    {
        /// <summary>
        /// The server in an application domain of its own: RelayController loads dat_relay and the server settings once
        /// per process (at its first use), and the PCI relay card (UniDAQ stand-in) lives there.
        /// </summary>
        public sealed class ServerDomain : MarshalByRefObject, IDisposable
        {
            private MainMonitoringServer _server;

            public void Start(string connectionString)
            {
                // The board is installed inside the new domain before the server is built and
                // started there.
                UniDAQ.InstallBoards(1);
                _server = new MainMonitoringServer(connectionString);
                _server.Start();
            }

            /// <summary>
            /// Bit n of the result is relay n of card 0; the uint crosses the domain boundary by
            /// value.
            /// </summary>
            public uint Outputs => UniDAQ.GetOutputs(0);

            public void Dispose()
            {
                _server.Dispose();
            }
        }

        [Fact]
        public void RelayOfThePciCardFollowsABoundValueAcrossItsLimit()
        {
            using (var db = new ServerDatabase())
            using (var device = new StandInDevice(0, false, 1, "MODBUS TCP DEVICE"))
            {
                device.DataStore.HoldingRegisters[1] = 150;
                db.Execute("insert into dat_device (id_device, s_type, s_name, addr, rate, unique_number, online) values (51, 'MODBUS TCP DEVICE', 'bound', 1, 1, 5051, 1)");
                db.Execute($"insert into dat_device_attribute (id_device, id_attribute, s_value) values (51, 2, '127.0.0.1'), (51, 3, '{device.Port}')");
                db.Execute("insert into dic_group (id_group, s_name, type) values (51, 'bound', 'Monitoring')");
                db.Execute("insert into dat_device_group (id_device, id_group) values (51, 51)");
                db.Execute("insert into dat_item (id_item, id_group, addr, s_datatype) values (51, 51, 1, 'u_i16')");
                // Relay 3 of card 0 is on (relay_value 1) while the value is above 100 (action StateIn, band 100..1000).
                db.Execute("insert into dat_relay (id_item, id_relaydevice, relay_key, action_type, v_min, v_max, relay_value) values (51, 0, 3, 1, 100, 1000, 1)");
                var settings = new ServerVariables { RelayControllerType = RelayControllerType.P16R16 }.ToByteArray();
                // The serialized settings are written as a hexadecimal SQL literal: 0x followed by
                // the bytes, with BitConverter's dashes removed.
                db.Execute($"insert into data_store (`key`, data) values ('PRIVILIX_SERVER_VARIABLES', 0x{BitConverter.ToString(settings).Replace("-", "")})");

                // Copying the current setup lets the new domain load the same test assemblies.
                var domain = AppDomain.CreateDomain("relay", null, AppDomain.CurrentDomain.SetupInformation);
                try
                {
                    // Returns a proxy, so calls to Start, Outputs and Dispose run inside the new
                    // domain.
                    var server = (ServerDomain)domain.CreateInstanceAndUnwrap(typeof(ServerDomain).Assembly.FullName, typeof(ServerDomain).FullName);
                    using (server)
                    {
                        server.Start(db.ConnectionString);
                        Assert.True(ServerDatabase.WaitUntil(() => server.Outputs == 1u << 3));
                        device.DataStore.HoldingRegisters[1] = 50;
                        Assert.True(ServerDatabase.WaitUntil(() => server.Outputs == 0));
                    }
                }
                finally
                {
                    // Runs even when an assertion fails, so the server's domain and its board are
                    // discarded.
                    AppDomain.Unload(domain);
                }
            }
        }
    }
}
