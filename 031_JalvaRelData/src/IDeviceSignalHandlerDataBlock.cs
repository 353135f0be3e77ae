using System.Collections.Generic;

namespace JalvaRel.Data
{
    /// <summary>
    /// A signal handler that picks the blocks it needs from a dataset itself.
    /// </summary>
    public interface IDeviceSignalHandlerDataBlock<T> where T : IComplexPulse
    {
        IPdDevice<T> FromDataBlocks(IEnumerable<IDataBlock> dataBlocks);
    }
}
