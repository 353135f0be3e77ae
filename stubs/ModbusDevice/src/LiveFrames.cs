// Part of the stand-in device: the live PD data a CDM-6/15/30/45 streams (read by JalvaRel.IO.F73.Cdm6153045OnlineReader,
// whose comment gives the registers and resources). Once started, it puts a new frame of made-up pulses into
// function-73 resource 40 every second and steps register 7000; while register 7003 is 1 (TDR on) it puts a TDR read
// (a damped pulse and its reflection) into resource 41 and steps register 7001. The pulses gather around 45° and 225°
// (positive and negative half-waves), as a PD source does; the selected channel (7002) gets the TDR pulses.
using System;
using System.Collections.Generic;
using System.Threading;
using Modbus.Data;

namespace ModbusDevice
{
    public class LiveFrames : IDisposable
    {
        private const int FrameCounter = 7000, TdrCounter = 7001, TdrOn = 7003, TdrDt = 7010;
        private const float DtNs = 10;
        private readonly StandInDevice _device;
        private readonly int _channels;
        private readonly Random _random = new Random(1);
        private readonly Timer _timer;

        public LiveFrames(StandInDevice device, int channels)
        {
            _device = device;
            _channels = channels;
            var dt = BitConverter.ToUInt32(BitConverter.GetBytes(DtNs), 0);
            lock (device.DataStore.SyncRoot)
            {
                device.DataStore.HoldingRegisters[TdrDt + 1] = (ushort)(dt >> 16);
                device.DataStore.HoldingRegisters[TdrDt + 2] = (ushort)dt;
            }
            _timer = new Timer(Tick, null, 0, 1000);
        }

        private void Tick(object state)
        {
            var frame = new List<byte>();
            var now = DateTimeOffset.Now;
            UInt32(frame, (uint)now.ToUnixTimeSeconds());
            UInt16(frame, now.Millisecond);
            Float(frame, 50);
            Float(frame, 0);
            Float(frame, 21.5f);
            Float(frame, float.NaN);
            UInt16(frame, 1);
            UInt16(frame, 0);
            UInt16(frame, _channels);
            for (int c = 0; c < _channels; c++)
            {
                UInt16(frame, c);
                UInt16(frame, 3);
                UInt16(frame, 0);
                UInt16(frame, 50);
                Float(frame, 2.5f);
                Float(frame, 10);
                Float(frame, (float)(0.01 + _random.NextDouble() * 0.01));
                Float(frame, 0);
                var pulses = 20 + _random.Next(20);
                UInt16(frame, pulses);
                for (int p = 0; p < pulses; p++)
                {
                    var negative = p % 2 == 1;
                    var amplitude = (0.02 + _random.NextDouble() * 0.03) * (negative ? -1 : 1);
                    Float(frame, (float)amplitude);
                    UInt16(frame, (int)(((negative ? 225 : 45) + _random.NextDouble() * 30 - 15) * 100));
                    UInt16(frame, _random.Next(50));
                }
            }
            _device.Resources[Tuple.Create((ushort)40, (ushort)0, (ushort)0)] = frame.ToArray();
            Step(FrameCounter);
            if (_device.DataStore.HoldingRegisters[TdrOn + 1] == 1)
            {
                var tdr = new List<byte>();
                Float(tdr, DtNs);
                UInt16(tdr, 1);
                UInt16(tdr, 0);
                UInt16(tdr, 500);
                for (int i = 0; i < 500; i++)
                {
                    // The pulse at sample 50 and its reflection from the far end at sample 350, smaller and inverted.
                    var t = i - 50.0;
                    var r = i - 350.0;
                    Float(tdr, (float)(0.05 * Math.Exp(-t * t / 20) - 0.02 * Math.Exp(-r * r / 40) + (_random.NextDouble() - 0.5) * 0.001));
                }
                _device.Resources[Tuple.Create((ushort)41, (ushort)0, (ushort)0)] = tdr.ToArray();
                Step(TdrCounter);
            }
        }

        private void Step(int register)
        {
            lock (_device.DataStore.SyncRoot)
                _device.DataStore.HoldingRegisters[register + 1]++;
        }

        private static void UInt16(List<byte> bytes, int value)
        {
            bytes.Add((byte)(value >> 8));
            bytes.Add((byte)value);
        }

        private static void UInt32(List<byte> bytes, uint value)
        {
            UInt16(bytes, (int)(value >> 16));
            UInt16(bytes, (int)(value & 0xFFFF));
        }

        private static void Float(List<byte> bytes, float value)
        {
            UInt32(bytes, BitConverter.ToUInt32(BitConverter.GetBytes(value), 0));
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
