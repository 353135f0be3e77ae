using System;
using System.Collections.Generic;

namespace JalvaRel.CommonObjects.Selectors
{
    /// <summary>
    /// A signal browser that also lists the moments it has data for in a time range (channels: null
    /// or empty for all).
    /// </summary>
    public interface IExtendedSignalBrowser
    {
        List<SignalDetails> GetHighlightDetails(long deviceId, DateTime from, DateTime to, uint[] channels);
    }
}
