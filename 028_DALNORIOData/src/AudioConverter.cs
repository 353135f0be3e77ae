/*
 * Turns a list of phase-resolved pulses into a sound buffer sampled at FREQ Hz. Convert first
 * scans the points for cycle and amplitude ranges and picks an amplitude window. It then fills a
 * buffer of the span's length with low random noise. Each point is written at a sample index
 * derived from its cycle and phase, through GetIndex and GetAmp, which both rely on the clamping
 * Scale.
 */
using System;
using System.Collections.Generic;

namespace DALNORIO.Data
{
    public static class AudioConverter
    {
        /// <summary>
        /// Shared generator for the background noise filled into every buffer.
        /// </summary>
        static Random Rnd { get; } = new Random();

        public const int FREQ = 22050;

        static double GetY(double x, double x1, double y1, double x2, double y2)
        {
            return (x - x1) / (x2 - x1) * (y2 - y1) + y1;
        }

        internal static AudioChunk Convert(List<DALNORIOOnlineReader.DALNORIOPoint> e, bool logScale, float freq,
                       int sinCount, int zones, bool ae)
        {
            try
            {
                int power = 32767;
                float degreePerZone = (float)(360.0d / zones);
                // Period in seconds from the frequency rounded to one decimal, e.g. 50.04 Hz
                // becomes 50.0 and gives 0.02 s.
                double zoneInSeconds = 1 / System.Math.Round(freq, 1);  // time has to be round according to device
                double zoneDegTime = zoneInSeconds / 360;

                var maxCycle = 0.0d;
                var minu = double.MaxValue;
                double maxSeconds;
                int maxIndex;
                short amp;
                double i = double.MinValue, ii = double.MaxValue;
                int index;
                double average = 0;

                foreach (DALNORIOOnlineReader.DALNORIOPoint item in e)
                {
                    if (item.Cycle > maxCycle)
                        maxCycle = item.Cycle;
                    if (item.Cycle < minu)
                        minu = item.Cycle;
                    if (item.Amp > i)
                        i = item.Amp;
                    if (item.Amp < ii)
                        ii = item.Amp;
                    average += item.Amp;
                }
                average /= e.Count;

                // Chooses the amplitude window mapped onto 0..32767. In log mode the top is fixed
                // at 100 (ae) or 90, and the bottom is raised a third of the way toward the mean;
                // e.g. min 30 and mean 60 give 40. Linear mode uses 0..500.
                if (logScale)
                {
                    if (ae)
                    {
                        i = 100;
                        ii += (average - ii) / 3;
                    }
                    else
                    {
                        i = 90;
                        ii += (average - ii) / 3;
                    }
                }
                else
                {
                    i = 500;
                    ii = 0;
                }

                // The span covers every cycle plus one full period, since zoneDegTime*360 equals
                // zoneInSeconds; e.g. cycles 0..99 at 50 Hz give 99*0.02+0.02 = 2.0 s.
                maxSeconds = ((maxCycle - minu) * zoneInSeconds) + (zoneDegTime * 360);

                // The *1000 and /1000 cancel, so 2.0 s becomes 44100 samples.
                maxIndex = (int)System.Math.Round(maxSeconds * 1000 * FREQ / 1000);

                var sins = new short[maxIndex];

                // Noise between 100 and 119 keeps samples without pulses from being silent.
                for (int j = 0; j < sins.Length; j++)
                {
                    sins[j] = (short)Rnd.Next(100, 120);
                }

                int old_index = 0; // amp and index of previous iteration
                short old_amp = 0;

                for (int j = 0; j < e.Count; j++)
                {
                    var p = e[j];
                    index = GetIndex(zoneInSeconds, zoneDegTime, minu, maxSeconds, maxIndex, p, degreePerZone);
                    amp = GetAmp(i, ii, logScale, power, p);

                    // избавление от ненужного пробоя в случае если он случается в том же периоде что и остальные пробои 
                    if (System.Math.Abs(index - old_index) < 5 && System.Math.Abs(amp - old_amp) < 1000)
                    {
                        old_amp = amp;
                        old_index = index; // запишем новую амплитуду и индекс
                    }
                    else
                    {
                        old_amp = amp;
                        old_index = index; // запишем новую амплитуду и индекс

                        // Only positive amplitudes are drawn: the peak sample, half of it after,
                        // and at least a sixteenth of it before, keeping any larger value already
                        // there.
                        if (amp > 0)
                        {
                            sins[index] = amp;

                            if (index < sins.Length - 1)
                                sins[index + 1] = (short)(amp / 2);

                            if (index > 0)
                                sins[index - 1] = (short)System.Math.Max(amp / 16, sins[index - 1]);
                        }
                    }
                }

                var audioChunk = new AudioChunk();

                double sum = 0;
                // Sums the interior samples, without the first and last, but divides by the full
                // length. Any sample still zero is then set to that mean.
                for (int j = 1; j < sins.Length - 1; j++)
                {
                    sum += sins[j];
                }
                sum /= sins.Length;
                for (int j = 0; j < sins.Length; j++)
                {
                    if (sins[j] == 0)
                        sins[j] = (short)sum;
                }
                audioChunk.Raw = sins;
                return audioChunk;
            }
            catch
            {
                return null;
            }
        }

        public static double ToMv(double ae)
        {
            // Computes 10^(ae/20)/1000; e.g. 60 gives 1000/1000 = 1.0.
            return System.Math.Pow(10, ae / 20) / 1000.0;
        }

        private static short GetAmp(double maxAmp, double minAmp, bool logScale, double smax, DALNORIOOnlineReader.DALNORIOPoint p)
        {
            short ampp;
            if (logScale)
            {
                // Both branches apply the same mapping of the amplitude from [minAmp, maxAmp] onto
                // [0, smax], clamped by Scale.
                ampp = (short)Scale(p.Amp, minAmp, maxAmp, 0, smax);

                return ampp;                
            }
            ampp = (short)Scale(p.Amp, minAmp, maxAmp, 0, smax);
            return ampp;
        }

        private static int GetIndex(double periodTime, double degreeTime, double minPeriod, double maxSeconds, int maxIndex, DALNORIOOnlineReader.DALNORIOPoint p, float degreePerZone)
        {
            // The point's time offset is whole cycles since minPeriod plus its phase converted to
            // degrees and seconds. With 128 zones, phase 64 is 180°, or 0.01 s at 50 Hz. That
            // offset is then scaled from 0..maxSeconds onto 0..maxIndex-1 and rounded.
            return (int)System.Math.Round(Scale((p.Cycle - minPeriod) * periodTime + ((p.Phase * degreePerZone) * degreeTime), 0, maxSeconds, 0, maxIndex - 1));
        }

        public static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            // When max equals min the division yields NaN or Infinity, and minScale is returned.
            // Other results are clamped to the target range, so indices and amplitudes stay within
            // bounds.
            var a = minScale + (value - min) / (max - min) * (maxScale - minScale);
            if (double.IsNaN(a) || double.IsInfinity(a))
                return minScale;

            if (a < minScale)
                return minScale;
            if (a > maxScale)
                return maxScale;

            return a;
        }
    }
}
