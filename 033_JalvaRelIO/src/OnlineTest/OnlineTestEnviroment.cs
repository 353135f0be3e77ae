using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Modbus.Device;

namespace JalvaRel.IO.OnlineTest
{
    /// <summary>
    /// The test instruments of the settings (Deices), read once a second from StartAsync until Dispose into
    /// ValueStorage (stamped with its clock). Instruments by Key:
    /// <list type="bullet">
    /// <item>"OMIXP99M3": the test voltage (Voltage, kV), a 32-bit IEEE float, high word first, in holding registers 0
    /// and 1.</item>
    /// </list>
    /// An instrument of another Key is not read. One that does not answer is tried again a second later.
    /// </summary>
    public class OnlineTestEnviroment : IDisposable
    {
        private const int Period = 1000;
        private static readonly Dictionary<string, OnlineTestParameter> Instruments = new Dictionary<string, OnlineTestParameter>
        {
            { "OMIXP99M3", OnlineTestParameter.Voltage }
        };

        private readonly CancellationTokenSource _stop = new CancellationTokenSource();

        private class Instrument : IOnlineTestDataSource
        {
            public string Title { get; set; }

            public ConnectionSettings Connection { get; set; }

            public OnlineTestParameter Parameter { get; set; }

            public double Read(ModbusMaster master)
            {
                var registers = master.ReadHoldingRegisters(Connection.ModbusAddress, 0, 2);
                var bytes = BitConverter.GetBytes((registers[0] << 16) | registers[1]);
                return BitConverter.ToSingle(bytes, 0);
            }
        }

        public OnlineTestEnviroment(OnlineTestSettings settings)
        {
            Devices = settings.Deices
                .Where(d => d.Key != null && Instruments.ContainsKey(d.Key))
                .Select(d => new Instrument { Title = d.Key, Connection = d.Connection, Parameter = Instruments[d.Key] })
                .ToList();
        }

        public OnlineTestValueStorage ValueStorage { get; } = new OnlineTestValueStorage();

        public IReadOnlyList<IOnlineTestDataSource> Devices { get; }

        /// <summary>
        /// Starts reading every instrument.
        /// </summary>
        public Task StartAsync()
        {
            foreach (Instrument instrument in Devices)
            {
                Task.Factory.StartNew(() => Poll(instrument), TaskCreationOptions.LongRunning);
            }
            return Task.CompletedTask;
        }

        private void Poll(Instrument instrument)
        {
            ModbusMaster master = null;
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    master = master ?? instrument.Connection.CreateModbusMaster();
                    ValueStorage.Append(instrument.Read(master), ValueStorage.Now, (int)instrument.Parameter);
                }
                catch (Exception)
                {
                    master?.Dispose();
                    master = null;
                }
                _stop.Token.WaitHandle.WaitOne(Period);
            }
            master?.Dispose();
        }

        public void Dispose()
        {
            _stop.Cancel();
        }
    }
}
