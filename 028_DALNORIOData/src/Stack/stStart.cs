/*
 * Start command payload, laid out field by field for marshalling to the module, with six
 * properties that read and write the per-channel waveform bits of wf_channels; the fields add up
 * to 16 bytes (two single bytes, four ushorts, six more bytes).
 */
using System.Runtime.InteropServices;
using DALNORIO.Data.Common;

namespace DALNORIO.Data.Stack
{
    /// <summary>
    /// Payload of the Start command (16 bytes, Pack = 1).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stStart
    {
        public DALNORIOWfStartType start_waveform;
        /// <summary>Per channel 0..2: bit 2n waveform on, bit 2n+1 short waveform.</summary>
        public byte wf_channels;
        public ushort cmpP;
        public ushort cmpN;
        public ushort zone_cmpP;
        public ushort zone_cmpN;
        public byte zone_plus0;
        public byte zone_plus1;
        public byte zone_minus0;
        public byte zone_minus1;
        public DALNORIOWfLen lengthRFM;
        public byte shift_pulse;

        /// <summary>
        /// Channel n uses bits 2n and 2n+1: channel 1's enable flag is bit 2 (mask 0x04) and its
        /// short flag is bit 3 (mask 0x08).
        /// </summary>
        public bool IsChannel0WfEnabled { get => Bit(0); set => SetBit(0, value); }
        public bool IsChannel0WfShort { get => Bit(1); set => SetBit(1, value); }
        public bool IsChannel1WfEnabled { get => Bit(2); set => SetBit(2, value); }
        public bool IsChannel1WfShort { get => Bit(3); set => SetBit(3, value); }
        public bool IsChannel2WfEnabled { get => Bit(4); set => SetBit(4, value); }
        public bool IsChannel2WfShort { get => Bit(5); set => SetBit(5, value); }

        private bool Bit(int n) => (wf_channels & (1 << n)) != 0;

        private void SetBit(int n, bool value)
        {
            // Sets or clears one bit and leaves the rest; since stStart is a value type, this
            // changes only this instance, and a copy taken earlier keeps its old bits.
            wf_channels = (byte)(value ? wf_channels | (1 << n) : wf_channels & ~(1 << n));
        }
    }
}
