// Stand-in for TGA.Communication.TGAReader: reads a TGA-7 gas analyser over a byte stream (USB, TCP or serial).
// The stand-in analyser is a Modbus RTU slave with holding registers (0-based):
//   0 alarm code, 1 status code, 2 number of stored measurements n;
//   measurement k (0..n-1) at 100 + 16 k: time (Unix seconds, 2 registers, high first), the eight OilType
//   concentrations in ppm, five temperatures in 0.1 °C (signed).
using System;
using Modbus.Device;
using Modbus.IO;

namespace TGA.Communication
{
    public class TGAReader : IDisposable
    {
        private const ushort RecordStart = 100;
        private const ushort RecordSize = 16;
        private readonly ModbusSerialMaster _master;

        public TGAReader(IStreamResource stream)
        {
            _master = ModbusSerialMaster.CreateRtu(stream);
        }

        public ModbusTransport Transport => _master.Transport;

        /// <summary>The codes and the measurements stored after readFrom, oldest first.</summary>
        public TGAData GetTgaData(byte address, TGAVersion version, DateTime readFrom)
        {
            var head = _master.ReadHoldingRegisters(address, 0, 3);
            var data = new TGAData { AlarmCode = head[0], StatusCode = head[1] };
            for (int k = 0; k < head[2]; k++)
            {
                var record = _master.ReadHoldingRegisters(address, (ushort)(RecordStart + RecordSize * k), 15);
                var time = DateTimeOffset.FromUnixTimeSeconds(((long)record[0] << 16) | record[1]).LocalDateTime;
                if (time <= readFrom)
                {
                    continue;
                }
                var measure = new TGAMeasure { Time = time };
                for (int i = 0; i < 8; i++)
                {
                    measure.OilData.Add(new OilData { Type = (OilType)i, Concentration = record[2 + i] });
                }
                for (int i = 0; i < 5; i++)
                {
                    measure.Temperature[i] = (short)record[10 + i] / 10.0;
                }
                data.Measures.Add(measure);
            }
            return data;
        }

        public void Dispose()
        {
            _master.Dispose();
        }
    }
}
