using System.Collections.Generic;

namespace JalvaRel.Data
{
    /// <summary>
    /// The acoustic waveform channels of a dataset.
    /// </summary>
    public class AcousticDevice : List<AcousticChannel>
    {
    }
}
