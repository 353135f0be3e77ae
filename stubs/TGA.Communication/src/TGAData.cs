// Stand-in for TGA.Communication.TGAData: the analyser's alarm and status codes and its stored measurements.
using System.Collections.Generic;

namespace TGA.Communication
{
    public class TGAData
    {
        public int AlarmCode { get; set; }

        public int StatusCode { get; set; }

        public List<TGAMeasure> Measures { get; } = new List<TGAMeasure>();
    }
}
