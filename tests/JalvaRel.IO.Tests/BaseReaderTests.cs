/*
 * Defines a reader on BaseReader that reads three holding registers and the device type string,
 * and reports through its Result or Error event. Run wraps a TCP client in an RTU or IP Modbus
 * master, subscribes to both events and calls Execute through the untyped interface. It returns
 * the state with whichever event arguments were raised, and null for the other. The tests cover a
 * good read, an address past the device tables, and a listener that never replies.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using JalvaRel.IO.Core;
using JalvaRel.IO.Readers;
using Modbus;
using Modbus.Device;
using ModbusDevice;
using Xunit;

namespace JalvaRel.IO.Tests
{
    public class BaseReaderTests
    {
        private class BlockContext : IExecutionContext
        {
            public ushort Start;
            public ushort Count;
        }

        private class BlockResult : IExecutionResult
        {
            public ushort[] Values;
            public string DeviceType;
        }

        /// <summary>A reader as the program's readers are built: executes over the master, reports through Result or Error.</summary>
        private class BlockReader : BaseReader<BlockContext, BlockResult>
        {
            /// <summary>
            /// The register read comes first, so if it throws, the type request is skipped and only
            /// Error is raised.
            /// </summary>
            public override ExecutionState Execute(byte slaveAddress, BlockContext context, ModbusMaster master)
            {
                try
                {
                    var values = master.ReadHoldingRegisters(slaveAddress, context.Start, context.Count);
                    var type = master.UserStrFunctionCode(slaveAddress, Encoding.ASCII.GetBytes("DEVICETYPE ?;"));
                    OnResult(new BlockResult { Values = values, DeviceType = Encoding.ASCII.GetString(type.CustomDataArray) });
                    return new ExecutionState { GotResult = true, IsResultNew = true, Time = DateTime.Now };
                }
                catch (Exception ex)
                {
                    OnError(ex);
                    // A default ExecutionState is returned on failure, and the tests see GotResult
                    // as false in that case.
                    return new ExecutionState();
                }
            }
        }

        /// <summary>Runs the reader through its untyped interface entry, the way the program holds readers.</summary>
        private static (ExecutionState State, ReaderResultEventArgs Result, ReaderErrorEventArgs Error) Run(int port, bool rtu, ushort start)
        {
            var client = new TcpClient();
            // As ComplexReader.CreateMorbusMaster: the master wraps the client before it connects.
            using (var master = rtu ? (ModbusMaster)ModbusSerialMaster.CreateRtu(client) : ModbusIpMaster.CreateIp(client))
            {
                client.Connect("127.0.0.1", port);
                // The 500 ms timeouts keep the silent-port test short.
                master.Transport.ReadTimeout = 500;
                master.Transport.WriteTimeout = 500;
                ICustomReader<BlockContext, BlockResult> reader = new BlockReader();
                ReaderResultEventArgs result = null;
                ReaderErrorEventArgs error = null;
                // Result is subscribed through the interface and Error through the concrete class,
                // and each handler keeps the last arguments raised.
                reader.Result += (s, e) => result = e;
                ((BlockReader)reader).Error += (s, e) => error = e;
                var state = reader.Execute(7, (IExecutionContext)new BlockContext { Start = start, Count = 3 }, master);
                return (state, result, error);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Execute_over_device_raises_Result(bool rtu)
        {
            using (var device = new StandInDevice(0, rtu, 7, "GISDM", 1000))
            {
                // Reading from start 100 returns entries 101 to 103 of the data store, so these
                // store indices sit one above the register addresses.
                device.DataStore.HoldingRegisters[101] = 11;
                device.DataStore.HoldingRegisters[102] = 22;
                device.DataStore.HoldingRegisters[103] = 33;

                var run = Run(device.Port, rtu, 100);

                Assert.Null(run.Error);
                Assert.True(run.State.GotResult);
                var result = Assert.IsType<BlockResult>(run.Result.Result);
                Assert.Equal(new ushort[] { 11, 22, 33 }, result.Values);
                // The device answers the type query with the command text and its type in place of
                // "?".
                Assert.Equal("DEVICETYPE GISDM;", result.DeviceType);
            }
        }

        [Fact]
        public void Execute_past_the_device_tables_raises_Error_with_SlaveException()
        {
            using (var device = new StandInDevice(0, false, 7, "GISDM", 1000))
            {
                // Starting at 999 with a count of 3 goes past the tables, so the device replies
                // with Modbus exception code 2, illegal data address.
                var run = Run(device.Port, false, 999);

                Assert.Null(run.Result);
                Assert.False(run.State.GotResult);
                Assert.Equal(2, Assert.IsType<SlaveException>(run.Error.Exception).SlaveExceptionCode);
            }
        }

        [Fact]
        public void Execute_on_a_port_that_never_answers_raises_Error_with_timeout()
        {
            // Port 0 takes any free port. The connection succeeds, but nothing ever answers, so
            // the 500 ms read timeout ends the request.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var run = Run(((IPEndPoint)listener.LocalEndpoint).Port, true, 0);

                Assert.Null(run.Result);
                Assert.IsType<TimeoutException>(run.Error.Exception);
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
