/*
 * Two end-to-end tests that put online Modbus TCP devices and a serialized configuration into a
 * ServerDatabase, start a MainMonitoringServer on it, and poll the simulated devices until the
 * expected effect shows. The first test links a value polled from one device to a register of
 * another. The second test sends a pool of text commands and checks which of them reach the
 * device. Each test puts a fresh instance back into the static Factory in its finally block, so
 * its configuration does not carry into later tests.
 */
using System;
using System.Diagnostics;
using System.Threading;
using JalvaRel.Server.DB;
using JalvaRel.Server.Exchange;
using ModbusDevice;
using Xunit;

namespace JalvaRel.Server.Tests
{
    public class ExchangeTests
    {
        /// <summary>An online Modbus TCP device on the stand-in, with its own root group of the given type.</summary>
        static void AddDevice(ServerDatabase db, int id, StandInDevice device, string groupType)
        {
            db.Execute($"insert into dat_device (id_device, s_type, s_name, addr, rate, unique_number, online) values ({id}, 'MODBUS TCP DEVICE', 'd{id}', 1, 1, {3000 + id}, 1)");
            db.Execute($"insert into dat_device_attribute (id_device, id_attribute, s_value) values ({id}, 2, '127.0.0.1'), ({id}, 3, '{device.Port}')");
            db.Execute($"insert into dic_group (id_group, s_name, type) values ({id}, 'g{id}', '{groupType}')");
            db.Execute($"insert into dat_device_group (id_device, id_group) values ({id}, {id})");
        }

        static void Store(ServerDatabase db, string key, byte[] data)
        {
            // The bytes are written as a hex literal: {0x0A, 0xFF} becomes "0A-FF" from
            // BitConverter, then 0x0AFF once the dashes are removed.
            db.Execute($"insert into data_store (`key`, data) values ('{key}', 0x{BitConverter.ToString(data).Replace("-", "")})");
        }

        [Fact]
        public void ValueReadFromOneDeviceIsWrittenIntoALinkedRegisterOfAnother()
        {
            using (var db = new ServerDatabase())
            using (var source = new StandInDevice(0, false, 1, "MODBUS TCP DEVICE"))
            using (var target = new StandInDevice(0, false, 1, "MODBUS TCP DEVICE"))
            {
                // Item 31 reads 777 from register 1 of the source. Register 21 of the target
                // starts at 5 and must still hold 5 once the server has stopped.
                source.DataStore.HoldingRegisters[1] = 777;
                target.DataStore.HoldingRegisters[21] = 5;
                AddDevice(db, 31, source, "Monitoring");
                AddDevice(db, 32, target, "计算变量");
                // Item 31 sits on the source at address 1. Items 32 and 33 sit on the target at
                // addresses 20 and 21, the two registers the exchange links refer to.
                db.Execute("insert into dat_item (id_item, id_group, addr, s_datatype) values (31, 31, 1, 'u_i16'), (32, 32, 20, 'u_i16'), (33, 32, 21, 'u_i16')");
                // Register 20 of device 32 takes the value of item 31; register 21 is linked to an item with no value yet.
                var exchange = new ExchangeFactory();
                // TargetId 99 matches no dat_item row.
                exchange.Items.Add(new ExchangeSource { SourceId = 32, Items = { new ExchangeItem { SourceAddress = 20, TargetId = 31 }, new ExchangeItem { SourceAddress = 21, TargetId = 99 } } });
                Store(db, ExchangeFactory.DATA_KEY, exchange.ToByteArray());

                try
                {
                    using (var server = new MainMonitoringServer(db.ConnectionString))
                    {
                        server.Start();
                        // The assertion fails if register 20 never reaches 777 before WaitUntil
                        // gives up.
                        Assert.True(ServerDatabase.WaitUntil(() => target.DataStore.HoldingRegisters[20] == 777));
                    }
                    // This is checked after the server is disposed, so it covers every write made
                    // while the server ran.
                    Assert.Equal(5, target.DataStore.HoldingRegisters[21]);
                }
                finally
                {
                    ExchangeFactory.Factory = new ExchangeFactory();
                }
            }
        }

        [Fact]
        public void ScheduledCommandsAreSentAndAFailedBlockingCommandLeavesOnlyTheFinalOne()
        {
            using (var db = new ServerDatabase())
            using (var device = new StandInDevice(0, false, 1, "MODBUS TCP DEVICE"))
            {
                // Every command is addressed to device 33. It echoes each text in upper case,
                // keyed by its first word.
                AddDevice(db, 33, device, "Monitoring");
                var commands = new CommandInterface();
                commands.CommandGroups.Add(new CommandPool
                {
                    Interval = TimeSpan.FromSeconds(1),
                    Commands =
                    {
                        new DeviceCommand { DeviceId = 33, Command = "mode on;" },
                        // The device echoes "CHECK;", not the awaited "READY;": the blocking command fails.
                        new DeviceCommand { DeviceId = 33, Command = "check;", Response = "ready;", RetryInterval = 0 },
                        new DeviceCommand { DeviceId = 33, Command = "skipped;" },
                        new DeviceCommand { DeviceId = 33, Command = "final;", IsFinally = true }
                    }
                });
                Store(db, CommandInterface.DATA_KEY, commands.ToByteArray());

                try
                {
                    using (var server = new MainMonitoringServer(db.ConnectionString))
                    {
                        server.Start();
                        // FINAL is the last command expected, so the other keys can be checked
                        // once it has arrived.
                        Assert.True(ServerDatabase.WaitUntil(() => device.Texts.ContainsKey("FINAL")));
                    }
                    // "mode on;" came back as "MODE ON;" under the key "MODE".
                    Assert.Equal("MODE ON;", device.Texts["MODE"]);
                    Assert.True(device.Texts.ContainsKey("CHECK"));
                    // After the blocking "check;" failed, "skipped;" was never sent. Only the
                    // IsFinally command ran after it.
                    Assert.False(device.Texts.ContainsKey("SKIPPED"));
                }
                finally
                {
                    CommandInterface.Factory = new CommandInterface();
                }
            }
        }
    }
}
