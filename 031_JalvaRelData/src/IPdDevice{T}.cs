using System.Collections.Generic;

namespace JalvaRel.Data
{
    /// <summary>
    /// A device dataset whose channels hold pulses of type T; enumerating it gives the channels.
    /// </summary>
    public interface IPdDevice<T> : IPdDevice, IEnumerable<PdChannel<T>>
    {
    }
}
