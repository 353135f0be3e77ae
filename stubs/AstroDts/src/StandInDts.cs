// Stand-in for an ASTRO / ASTROV2 / ASTROV3 distributed temperature sensing (DTS) unit, as the server's AstroHandler,
// AstroV2Handler and AstroHandlerV3 (009 CustomProtocols) speak to it over Modbus TCP (or RTU over TCP) on
// 127.0.0.1:<port>. It holds a temperature trace (and a reflectogram) per channel that the caller sets:
//  - holding 0: selected channel, one-based: c + 1 shows channel c's temperature trace in the input registers,
//    c + 30001 its reflectogram in the same layout, c + 10001 its reflectogram as the V2 reads it
//    (input 0 = point count, inputs 1.. = the points).
//  - holding 1: averages (kept); holding 2: number of channels (the highest channel coil); holding 3: state (0 init, 1 ready, 2 fault).
//  - coil 0: measurement on; coils 1..n: channel enabled; discrete input c + 1: channel c ready (enabled, measuring).
//  - trace layout: input 0 = fibre-break step, input 1 + k = point k (temperature in signed hundredths of a degree,
//    reflectogram as raw register values).
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Modbus.Data;
using Modbus.Device;

namespace AstroDts
{
    public class StandInDts : IDisposable
    {
        private readonly ModbusSlave _slave;
        private readonly int _channels;

        /// <summary>Port 0 takes a free port (see Port).</summary>
        public StandInDts(int port, int channels = 6, bool rtu = false, byte unitId = 1)
        {
            _channels = channels;
            DataStore = new DataStore();
            DataStore.HoldingRegisters[3] = (ushort)channels;
            State = 1;
            DataStore.DataStoreWrittenTo += (s, e) => Update();
            _slave = new ModbusSlave(unitId, DataStore);
            var listener = new TcpListener(IPAddress.Loopback, port);
            _slave.Listen(listener, rtu);
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public int Port { get; }

        public DataStore DataStore { get; }

        /// <summary>Temperatures (degrees) per channel, point k at input register 1 + k.</summary>
        public ConcurrentDictionary<int, double[]> Temperatures { get; } = new ConcurrentDictionary<int, double[]>();

        /// <summary>Raw reflectogram registers per channel.</summary>
        public ConcurrentDictionary<int, ushort[]> Reflectograms { get; } = new ConcurrentDictionary<int, ushort[]>();

        /// <summary>Fibre-break step per channel (input register 0 of the temperature trace).</summary>
        public ConcurrentDictionary<int, ushort> FibreBreaks { get; } = new ConcurrentDictionary<int, ushort>();

        public ushort State
        {
            get { return DataStore.HoldingRegisters[4]; }
            set { DataStore.HoldingRegisters[4] = value; }
        }

        public ushort Averages => DataStore.HoldingRegisters[2];

        public bool Measuring => DataStore.CoilDiscretes[1];

        /// <summary>Shows what the selected channel register asks for, and the ready inputs of the enabled channels.</summary>
        public void Update()
        {
            lock (DataStore.SyncRoot)
            {
                for (int c = 0; c < _channels; c++)
                    DataStore.InputDiscretes[c + 2] = DataStore.CoilDiscretes[1] && DataStore.CoilDiscretes[c + 2];
                int selected = DataStore.HoldingRegisters[1];
                ushort[] registers;
                if (selected > 30000)
                    registers = new[] { Get(FibreBreaks, selected - 30001) }.Concat(Get(Reflectograms, selected - 30001) ?? new ushort[0]).ToArray();
                else if (selected > 10000)
                {
                    var points = Get(Reflectograms, selected - 10001) ?? new ushort[0];
                    registers = new[] { (ushort)points.Length }.Concat(points).ToArray();
                }
                else
                {
                    var temperatures = Get(Temperatures, selected - 1) ?? new double[0];
                    registers = new[] { Get(FibreBreaks, selected - 1) }
                        .Concat(temperatures.Select(t => unchecked((ushort)(short)Math.Round(t * 100)))).ToArray();
                }
                for (int i = 0; i < DataStore.InputRegisters.Count - 1; i++)
                    DataStore.InputRegisters[i + 1] = i < registers.Length ? registers[i] : (ushort)0;
            }
        }

        private static T Get<T>(ConcurrentDictionary<int, T> values, int channel)
        {
            return values.TryGetValue(channel, out var value) ? value : default(T);
        }

        public void Dispose()
        {
            _slave.Dispose();
        }
    }
}
