// Stands in for a RENVITOR vibration device (VM100) together with the maker's provider plug-in that reads it:
// each capture makes ChannelCount sine waveforms of WaveformLength samples at ClockRate Hz from the device's
// settings ("frequency" Hz, default 50; "amplitude", default 1, times the channel number), and counts its
// captures in the reader's variable storage ("captures").
using System;
using System.Collections.Generic;
using System.Globalization;
using RENVITOR.Data;

namespace RenvitorDevice
{
    public class WaveformProvider : IWaveformProvider
    {
        private ProviderContext _context;

        public bool IsConnected { get; private set; }

        public void Init(ProviderContext context) => _context = context;

        public void Start(ProviderContext context)
        {
            _context = context;
            IsConnected = true;
            context.SetIntVariable("captures", (context.GetIntVariable("captures") ?? 0) + 1);
        }

        public List<IWaveform> GetChannelWaveforms()
        {
            if (!IsConnected)
                throw new InvalidOperationException("The device is not connected.");
            var frequency = _context.TryGetValue("frequency", out var f) ? double.Parse(f, CultureInfo.InvariantCulture) : 50;
            var amplitude = _context.TryGetValue("amplitude", out var a) ? double.Parse(a, CultureInfo.InvariantCulture) : 1;
            var result = new List<IWaveform>();
            for (int channel = 0; channel < _context.ChannelCount; channel++)
            {
                var samples = new float[_context.WaveformLength];
                for (int i = 0; i < samples.Length; i++)
                    samples[i] = (float)(amplitude * (channel + 1) * Math.Sin(2 * Math.PI * frequency * i / _context.ClockRate));
                result.Add(new VibrationWaveform { SourceChannel = channel, SamplingRate = _context.ClockRate, Samples = samples, Time = DateTime.Now, TransParameter = _context.TransParameter });
            }
            return result;
        }

        public void Stop() => IsConnected = false;

        public void Dispose() => Stop();
    }
}
