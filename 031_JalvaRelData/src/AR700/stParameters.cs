using System.Runtime.InteropServices;

namespace JalvaRel.Data.AR700
{
    /// <summary>
    /// Configuration header (block AR700BlockType.Config) of an AR700 dataset. Little-endian, packed:
    /// Type (1: a location project, else a measurement), MeasureType, Sec (seconds measured; the application adds 100
    /// once it has put the acoustic amplitudes and the HF PDI/Q02 in), the enabled channels (acoustic A-D, then HF),
    /// the mains frequency (Hz), the sampling step Dx (s), the samples per acoustic channel (Count) and those before
    /// the trigger (PreTrigger) and the mains phase at the trigger (degrees), the volts per ADC step of each acoustic channel (ScaleDat), the acoustic amplitudes
    /// (V; NaN for a channel that is off), the HF PDI (mW), Q02 (V) and sensitivity (nC per V), the speed of sound
    /// (cm/s), the four sensors' places and the tank's size (cm).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class stParameters
    {
        public const int AcousticChannels = 4;

        public byte Type;
        public AR700MeasureType MeasureType;
        public ushort Sec;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AcousticChannels + 1, ArraySubType = UnmanagedType.U1)]
        public bool[] EnabledChannels;

        public float Freq;
        public float Dx;
        public int Count;
        public int PreTrigger;
        public float TriggerPhase;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AcousticChannels)]
        public float[] ScaleDat;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AcousticChannels)]
        public float[] AmplitudeAcoustic;

        public float PDI;
        public float Q02;
        public float Sens;
        public uint Speed;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AcousticChannels * 3)]
        public short[] Coordinates;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public short[] Size;

        /// <summary>
        /// The sensors' places, x y z of each (cm).
        /// </summary>
        public short[,] Coordinate2D
        {
            get
            {
                var result = new short[AcousticChannels, 3];
                for (int i = 0; i < AcousticChannels; i++)
                    for (int j = 0; j < 3; j++)
                        result[i, j] = Coordinates[i * 3 + j];
                return result;
            }
        }

        /// <summary>
        /// The mains phase at the first acoustic sample (degrees, 0..360): the trigger's, less the samples before it.
        /// </summary>
        public double CalculateOffset()
        {
            var phase = (TriggerPhase - PreTrigger * (double)Dx * Freq * 360) % 360;
            return phase < 0 ? phase + 360 : phase;
        }
    }
}
