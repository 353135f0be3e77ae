// Stands in for the maker's converter plug-in of a RENVITOR vibration device: one dataset channel per waveform,
// with the parameters the server's VM100 reader (009 GLBMQTTReaderVM100) reads: "a-rms", "v-rms", "w-f", "s-r".
using System;
using System.Collections.Generic;
using System.Linq;
using RENVITOR.Data;
using RENVITOR.Data.Dataset;
using RENVITOR.Data.Processing;

namespace RenvitorDevice
{
    public class WaveformConverter : IWaveformConverter
    {
        public DeviceData Convert(List<IWaveform> waveforms)
        {
            var data = new DeviceData();
            foreach (var waveform in waveforms)
            {
                var channel = data.GetOrCreate((ushort)waveform.SourceChannel);
                channel.AddFloat("a-rms", (float)Math.Sqrt(waveform.Samples.Average(s => (double)s * s)));
                channel.AddFloat("v-rms", (float)FftVelocityCalculator.CalculateVelocityRms(waveform, true));
                channel.AddFloatArray("w-f", waveform.Samples);
                channel.AddFloat("s-r", (float)waveform.SamplingRate);
            }
            return data;
        }
    }
}
