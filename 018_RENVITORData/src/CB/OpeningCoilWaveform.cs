/*
 * Adds opening-coil values to BaseWaveform: a point count, an opening-coil time, a peak current, a
 * count, a last current, the floats T0 through T5, and a reference sample array. The class has
 * only auto-properties and no logic of its own. None of the shown code sets or reads these values.
 */
namespace RENVITOR.Data.CB
{
    public class OpeningCoilWaveform:BaseWaveform 
    {
        public int PointCount
        {
            get;
            set;
        }

        public float OpeningCoilTime
        {
            get;
            set;
        }
        public float OpeningCoilCurrentPeak
        {
            get;
            set;
        }
        public int OpeningCoilCount
        {
            get;
            set;
        }

        public float LastOpeningCoilCurrent
        {
            get;
            set;
        }

        public float T0
        {
            get;
            set;
        }
        public float T1
        {
            get;
            set;
        }
        public float T2
        {
            get;
            set;
        }
        public float T3
        {
            get;
            set;
        }
        public float T4
        {
            get;
            set;
        }
        public float T5
        {
            get;
            set;
        }
        public float[] ReferenceSamples
        {
            get;
            set;
        }
    }
}
