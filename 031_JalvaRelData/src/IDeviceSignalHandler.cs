using System.Collections.Generic;

namespace JalvaRel.Data
{
    /// <summary>
    /// Builds the PD data of one device type from the blocks of a dataset.
    /// </summary>
    public interface IDeviceSignalHandler<T> where T : IComplexPulse
    {
        /// <summary>
        /// The device type (dat_device.s_type) handled.
        /// </summary>
        string Type { get; }

        /// <summary>
        /// Whether the setup block (type above 65535) is needed to build the data.
        /// </summary>
        bool SetupNeeded { get; }

        IPdDevice<T> GetSignals(byte[] header, List<byte[]> pdPulseBlockData, byte[] setup, byte[] sourceData, byte[] matrix, List<SignalHandlerDataBlock> otherBlocks);
    }
}
