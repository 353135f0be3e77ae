using System.Runtime.InteropServices;
using DALNORIO.Data.Common;

namespace DALNORIO.Data.Stack
{
    /// <summary>
    /// Header of a Data or CmdWaveform payload from a module (66 bytes, Pack = 1). A Data payload
    /// goes on with PeriodsInPacket periods of ZonesPerPeriod amplitude codes (0 = no pulse), a
    /// CmdWaveform payload with the waveform codes. Shift sits at offset 44, where the reader
    /// writes its phase shift before passing raw data on.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stHeader
    {
        public uint Timestamp;                  // 0
        public enMeasurementType MeasType;      // 4
        public byte Channel;                    // 5
        /// <summary>Number of packets one period group is sent in.</summary>
        public byte Divider;                    // 6
        /// <summary>Index of this packet in its group, 0 .. Divider - 1.</summary>
        public byte NumOfData;                  // 7
        public byte PeriodsInPacket;            // 8
        public byte ZonesPerPeriod;             // 9
        public ushort PulsesPerPeriod;          // 10
        public float Frequency;                 // 12
        /// <summary>0 the module's own sync, 1 the mains.</summary>
        public byte SyncType;                   // 16
        public enHFGain Gain;                   // 17
        public sbyte aco_gain;                  // 18
        /// <summary>bit 0: C1..C3 hold a calibration curve; bit 1: negative waveform.</summary>
        public byte Flags;                      // 19
        public float K1;                        // 20
        public float K2;                        // 24
        public float C1;                        // 28
        public float C2;                        // 32
        public float C3;                        // 36
        public float Temperature;               // 40
        public float Shift;                     // 44
        public float Humidity;                  // 48
        /// <summary>ADC sampling rate, MHz (kHz for AC/AE); 0 when the module does not tell.</summary>
        public float FADC;                      // 52
        public byte BADC;                       // 56
        public ushort WaveformZeroLine;         // 57
        public byte WaveformPhaseWindow;        // 59
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] Mac;                      // 60

        public bool IsNegative
        {
            get => (Flags & 0x02) != 0;
            set => Flags = (byte)(value ? Flags | 0x02 : Flags & ~0x02);
        }

        public bool HasCurve()
        {
            return (Flags & 0x01) != 0;
        }
    }
}
