/*
 * Combines a list of waveforms into a single DeviceData result.
 */
using RENVITOR.Data.CB;
using RENVITOR.Data.Dataset;
using System;
using System.Collections.Generic;

namespace RENVITOR.Data
{
    public interface IWaveformConverter
    {
        DeviceData Convert(List<IWaveform> waveforms);
    }
}
