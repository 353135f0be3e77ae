// Stand-in for a DALNORIO sensor module on its byte link (PDUnit.Communication.ICommunicationInterface, in memory):
//  - Start (stStart payload): from 20 ms on, one Data frame every Interval ms: Header (a template: type, channel,
//    frequency, sync, calibration ...) + PeriodsInPacket periods of ZonesPerPeriod codes, Pulses[zone] = code in
//    every period, 0 elsewhere. A start that enables waveforms adds a CmdWaveform frame (Header + Waveform codes).
//  - Stop: no more frames. Query (heartbeat): counted. Console commands ("FREQ 50.1;", "RST;"): kept as text.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DALNORIO.Data.Common;
using DALNORIO.Data.Stack;
using JalvaRel.Data;
using PDUnit.Communication;

namespace DalnorioServer
{
    public class StandInModule : ICommunicationInterface, IDisposable
    {
        private readonly FrameProcessor _processor = new FrameProcessor();
        private Timer _timer;
        private bool _waveform;

        public StandInModule()
        {
            Header = new stHeader
            {
                MeasType = enMeasurementType.UHF,
                Divider = 1,
                PeriodsInPacket = 10,
                ZonesPerPeriod = 128,
                Frequency = 50f,
                SyncType = 1,
                Gain = enHFGain.Gain_x1,
                Temperature = 21.5f,
                Humidity = 40f,
                Mac = new byte[] { 2, 0, 0, 0, 0, 1 },
            };
        }

        public event EventHandler<CommunicationInterfaceEventArgs> DataReceived;

        public stHeader Header;
        public Dictionary<int, byte> Pulses { get; } = new Dictionary<int, byte>();
        public byte[] Waveform { get; set; } = new byte[0];
        public int Interval { get; set; } = 100;
        public int QueryCount;
        public stStart? LastStart { get; private set; }
        public ConcurrentQueue<string> ConsoleCommands { get; } = new ConcurrentQueue<string>();

        public void Write(byte[] data)
        {
            foreach (var frame in _processor.Parse(data))
            {
                switch (frame.Command)
                {
                    case StackCommand.Start:
                        var start = frame.Payload.Deserialize<stStart>();
                        LastStart = start;
                        _waveform = start.start_waveform != DALNORIOWfStartType.Disabled;
                        _timer?.Dispose();
                        _timer = new Timer(_ => Tick(), null, 20, Interval);
                        break;
                    case StackCommand.Stop:
                        _timer?.Dispose();
                        _timer = null;
                        break;
                    case StackCommand.Query:
                        Interlocked.Increment(ref QueryCount);
                        break;
                    case StackCommand.Console:
                        ConsoleCommands.Enqueue(Encoding.ASCII.GetString(frame.Payload));
                        break;
                }
            }
        }

        private void Tick()
        {
            try
            {
                Send(DataFrame());
                if (_waveform) Send(WaveformFrame());
            }
            catch
            {
            }
        }

        public void Send(byte[] bytes)
        {
            DataReceived?.Invoke(this, new CommunicationInterfaceEventArgs(bytes));
        }

        public byte[] DataFrame()
        {
            using (var ms = new MemoryStream())
            {
                var header = Header.Serialize();
                ms.Write(header, 0, header.Length);
                var period = new byte[Header.ZonesPerPeriod];
                foreach (var p in Pulses.Where(p => p.Key < period.Length))
                    period[p.Key] = p.Value;
                for (int i = 0; i < Header.PeriodsInPacket; i++)
                    ms.Write(period, 0, period.Length);
                return Frame.Wrap(ms.ToArray(), StackCommand.Data);
            }
        }

        public byte[] WaveformFrame()
        {
            var header = Header.Serialize();
            return Frame.Wrap(header.Concat(Waveform).ToArray(), StackCommand.CmdWaveform);
        }

        public void Dispose()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
