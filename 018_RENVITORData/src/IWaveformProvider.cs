/*
 * Describes a data connection that can also return its current list of per-channel waveforms.
 */
using System;
using System.Collections.Generic;

namespace RENVITOR.Data
{
    public interface IWaveformProvider : IDataConnection, IDisposable
    {
        List<IWaveform> GetChannelWaveforms();
    }
}
