/*
 * Describes a dataset that carries a sampled waveform with its sampling rate and float samples.
 */
using RENVITOR.Data.CB;

namespace RENVITOR.Data
{
    public interface IWaveform:IDataset
    {        
        double SamplingRate { get; }
        float[] Samples { get; }
    }
}
