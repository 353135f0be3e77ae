using System;
using System.Collections.Generic;
using System.IO;

namespace JalvaRel.Data.PDSingnalHandlers
{
    /// <summary>
    /// Base of the library's own signal handlers, one device type each, and their dataset header readers. Blocks that
    /// cannot be read give null, as the callers of DefaultHandlers expect for data they cannot show.
    /// </summary>
    public abstract class BasePdSignalHandler : IDeviceSignalHandler<IComplexPulse>, ISignalHeaderHandler
    {
        protected BasePdSignalHandler(string type, bool readsHeader)
        {
            Type = type;
            ReadsHeader = readsHeader;
        }

        public string Type { get; }

        public virtual bool SetupNeeded => false;

        /// <summary>
        /// Whether the header block (type 0) is read as the family's header; a type whose header is its own (another
        /// layout) gets its channels from its pulse blocks and has no header reader in SignalHandlers.
        /// </summary>
        public bool ReadsHeader { get; }

        public IPdDevice<IComplexPulse> GetSignals(byte[] header, List<byte[]> pdPulseBlockData, byte[] setup, byte[] sourceData, byte[] matrix, List<SignalHandlerDataBlock> otherBlocks)
        {
            try
            {
                var device = Decode(header, pdPulseBlockData ?? new List<byte[]>(), setup, sourceData, matrix);
                if (device != null && otherBlocks != null)
                    ReadOtherBlocks(device, otherBlocks);
                return device;
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is ArgumentException || e is IndexOutOfRangeException || e is Ionic.Zlib.ZlibException)
            {
                return null;
            }
        }

        protected abstract PdChannelCollection<IComplexPulse> Decode(byte[] header, List<byte[]> pulseBlocks, byte[] setup, byte[] sourceData, byte[] matrix);

        /// <summary>
        /// Reads the dataset's other blocks (neither header, pulses, setup, source nor matrix) into the decoded device;
        /// a type whose other blocks have no known layout leaves them.
        /// </summary>
        protected virtual void ReadOtherBlocks(PdChannelCollection<IComplexPulse> device, List<SignalHandlerDataBlock> blocks)
        {
        }

        /// <summary>
        /// The start of the measurement (device clock) that the header tells; null when it tells none or cannot be read.
        /// </summary>
        public SignalHeaderData GetHeaderData(byte[] header)
        {
            try
            {
                var seconds = ReadsHeader ? GetStartTime(header) : 0;
                return seconds == 0 ? null : new SignalHeaderData { StartTime = DateTimeOffset.FromUnixTimeSeconds(seconds).DateTime };
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Unix seconds of the start of the measurement in the header, 0 for none.
        /// </summary>
        protected virtual uint GetStartTime(byte[] header) => 0;

        protected static PdChannel<IComplexPulse> GetChannel(PdChannelCollection<IComplexPulse> device, int number)
        {
            if (!device.TryGetValue(number, out var channel))
            {
                channel = new PdChannel<IComplexPulse>(number, device) { IsEnabled = true, MeasurementTrigger = MeasurementTriggerType.Enable };
                device.Add(number, channel);
            }
            return channel;
        }

        /// <summary>
        /// The mains period in seconds at frequency Hz (50 Hz when none is known).
        /// </summary>
        protected static double GetPeriod(float frequency) => 1.0 / (frequency > 0 ? frequency : 50);
    }
}
