/*
 * Yields, lazily and in order, each acoustic point whose absolute amplitude no neighbour inside a
 * window around it exceeds.
 */
using System;
using System.Collections.Generic;

namespace JalvaRel.Server.Diagnostic.Charts
{
    static class PeakDetector
    {
        public static IEnumerable<JalvaRel.Data.IAcousticPoint> GetPeaks(JalvaRel.Data.IAcousticPoint[] buffer, int windowSize)
        {
            if (windowSize < 2)
                windowSize = 2;
            for (int i = 0; i < buffer.Length; i++)
            {
                bool isPeak = true;
                for (int j = 0; j < windowSize; j++)
                {
                    // Offsets run from -windowSize/2 to windowSize-1-windowSize/2, so 3 checks
                    // -1..1 and 4 checks -2..1; equal neighbours do not disqualify a point, and
                    // out-of-range ones are ignored.
                    int right = i + j - windowSize / 2;
                    if (right >= 0 && right < buffer.Length && right != i && Math.Abs(buffer[right].Amplitude) > Math.Abs(buffer[i].Amplitude))
                        isPeak = false;
                }
                if (isPeak)
                    yield return buffer[i];
            }
        }
    }
}
