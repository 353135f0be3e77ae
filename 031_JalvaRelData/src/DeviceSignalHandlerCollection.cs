using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Data
{
    /// <summary>
    /// The signal handlers by device type. Dataset block types: 0 header, 1 and 3 pulses, 4 matrix, above 65535
    /// setup; other types are handed on as they are.
    /// </summary>
    public class DeviceSignalHandlerCollection : ConcurrentDictionary<string, IDeviceSignalHandler<IComplexPulse>>
    {
        public const int HeaderBlock = 0;
        public const int MatrixBlock = 4;

        private IDeviceSignalHandler<IComplexPulse> Get(string deviceType)
        {
            return deviceType != null && TryGetValue(deviceType, out var handler) ? handler : null;
        }

        /// <summary>
        /// False for a type without handler.
        /// </summary>
        public bool SetupNeeded(string deviceType)
        {
            return Get(deviceType)?.SetupNeeded ?? false;
        }

        /// <summary>
        /// Null for a type without handler.
        /// </summary>
        public IPdDevice<IComplexPulse> GetSignals(string deviceType, byte[] header, List<byte[]> pdPulseBlockData, byte[] setup, byte[] sourceData, byte[] matrix, List<SignalHandlerDataBlock> otherBlocks = null)
        {
            return Get(deviceType)?.GetSignals(header, pdPulseBlockData, setup, sourceData, matrix, otherBlocks);
        }

        /// <summary>
        /// GetSignalsNoError under the name the viewers call it with a measurement's stored blocks.
        /// </summary>
        public IPdDevice<IComplexPulse> GetSignals(string deviceType, IEnumerable<IDataBlock> blocks)
        {
            return GetSignalsNoError(deviceType, blocks);
        }

        /// <summary>
        /// The PD data of a dataset's blocks; null when the type has no handler or the blocks cannot be read.
        /// </summary>
        public IPdDevice<IComplexPulse> GetSignalsNoError(string deviceType, IEnumerable<IDataBlock> blocks)
        {
            try
            {
                var handler = Get(deviceType);
                if (handler == null || blocks == null)
                {
                    return null;
                }
                var list = blocks.ToList();
                if (handler is IDeviceSignalHandlerDataBlock<IComplexPulse> fromBlocks)
                {
                    return fromBlocks.FromDataBlocks(list);
                }
                var header = list.FirstOrDefault(b => b.Type == HeaderBlock);
                if (header == null)
                {
                    return null;
                }
                var pulses = list.Where(b => b.Type == 1 || b.Type == 3).Select(b => b.GetData()).ToList();
                var setup = list.FirstOrDefault(b => b.Type > ushort.MaxValue)?.GetData();
                var matrix = list.FirstOrDefault(b => b.Type == MatrixBlock)?.GetData();
                var others = list.Where(b => b.Type != HeaderBlock && b.Type != 1 && b.Type != 3 && b.Type != MatrixBlock && b.Type <= ushort.MaxValue)
                    .Select(b => new SignalHandlerDataBlock { Type = b.Type, Data = b.GetData() }).ToList();
                return handler.GetSignals(header.GetData(), pulses, setup, null, matrix, others);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Null when the type has no handler or its handler does not read setups.
        /// </summary>
        public PdSetupInfo GetPdSetupInfo(string deviceType, byte[] header, byte[] setup)
        {
            return (Get(deviceType) as IPdSetupInfoResolver<IComplexPulse>)?.GetPdSetupInfo(header, setup);
        }
    }
}
