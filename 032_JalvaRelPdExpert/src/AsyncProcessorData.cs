using System;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// A measurement of a set that is loaded only when the processor gets to it: Selector(Args) loads it, and
    /// ChannelParameterSelector(loaded RawData) gives its channels' thresholds and values. Source is what it was made
    /// from.
    /// </summary>
    public class AsyncProcessorData
    {
        public object Args { get; set; }

        public object Source { get; set; }

        public Func<object, SetPdProcessorData> Selector { get; set; }

        public Func<object, ReportChannelParameters> ChannelParameterSelector { get; set; }
    }
}
