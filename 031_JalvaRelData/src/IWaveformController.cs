using System.Collections.Generic;
using System.Threading.Tasks;

namespace JalvaRel.Data
{
    /// <summary>
    /// Waveform capture of a device: regular (PRPD) or waveform mode, and the grouped pulses.
    /// </summary>
    public interface IWaveformController
    {
        Task StartRegular();
        Task StartWaveform();
        WaveformControllerEventArgs Poll(int? id, int channel);
        Task<WaveformControllerEventArgs> PollAsync(int? id, int channel);
        Task<List<WaveformControllerEventArgs>> PollManyAsync(int countLimit);
        void Clear();
    }
}
