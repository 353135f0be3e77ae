/*
 * Filters a phase-resolved pulse matrix so that only the locally dominant pulses are kept. The
 * payload is indexed [phase bin, period]. Each non-zero cell is placed on a continuous time line
 * from its period and phase. It is dropped if a stronger pulse starts within HOLDOFF seconds after
 * it. Survivors are copied into a fresh matrix that replaces the payload.
 */
using System.Runtime.CompilerServices;
using DALNORIO.Data.Common;

namespace DALNORIO.Data
{
    public static class ACTimeFiltering
    {
        /// <summary>
        /// Window length in seconds, compared directly against the gap between two pulse start
        /// times.
        /// </summary>
        private const float HOLDOFF = 0.00055555557f;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static float Scale(float value, float min, float max, float minScale, float maxScale)
        {
            return minScale + (value - min) / (max - min) * (maxScale - minScale);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ApplyMovingWindowFilter(this DALNORIOData data)
        {
            try
            {
                var m = data.Header.M;
                var p = data.Header.P;
                // Number of phase bins spanning 10 degrees, used to skip bins after a kept pulse;
                // e.g. m=128 gives (int)3.56 = 3, and with the loop's own i++ the next pulse
                // examined is 4 bins later.
                var rd = (int)(m / 360d * 10);
                var freq = data.Header.Frequency;
                // Period length and time per degree; at 50 Hz these are 0.02 s and about 0.0000556
                // s.
                float zoneWidth = 1.0f / freq;
                float zoneDegWidth = zoneWidth / 360;
                float amp, ampNj;

                var tmp = new ushort[m, p];

                var isAc = data.Header.NativeDataType == Common.enMeasurementType.HF;

                for (ushort j = 0; j < p; j++)
                {
                    for (int i = 0; i < m; i++)
                    {
                        // Zero cells hold no pulse; start places a pulse at period j plus its
                        // phase fraction, e.g. bin 64 of 128 maps to 181.4°, about 0.0101 s into a
                        // 50 Hz period.
                        if (data.Channel.Payload[i, j] > 0)
                        {
                            // Для синусоидальных измерений - интервал преобразования. Область, в которой пробой все ещё интересен.
                            var start = j * zoneWidth + Scale(i, 0, data.Header.M - 1, 0, 360) * zoneDegWidth;
                            // Maps the raw code 1..65535 linearly onto the channel Min..Max; for
                            // HF data the sign is dropped, so pulses compete by magnitude.
                            amp = Scale(data.Channel.Payload[i, j], 1, ushort.MaxValue, data.Channel.Header.Min, data.Channel.Header.Max);
                            if (isAc && amp < 0)
                                amp *= -1; // to strength of discharge

                            var ampInInterval = true;
                            var intervalEnded = false;

                            // Scans later pulses from this period's next bin onward until one
                            // starts more than HOLDOFF later or one is strictly larger; equal
                            // amplitudes do not reject the current pulse.
                            for (ushort nj = j; nj < p && !intervalEnded; nj++)
                            {
                                for (int ni = i + 1; ni < m; ni++)
                                {
                                    if (data.Channel.Payload[ni, nj] == 0)
                                        continue;

                                    var startNj = nj * zoneWidth + Scale(ni, 0, data.Header.M - 1, 0, 360) * zoneDegWidth;
                                    if (startNj - start > HOLDOFF)
                                    {
                                        intervalEnded = true;
                                        break;
                                    }

                                    ampNj = Scale(data.Channel.Payload[ni, nj], 1, ushort.MaxValue, data.Channel.Header.Min, data.Channel.Header.Max);
                                    if (isAc && ampNj < 0)
                                        ampNj *= -1;

                                    if (ampNj > amp)
                                    {
                                        ampInInterval = false;
                                        intervalEnded = true;
                                        break;
                                    }
                                }
                            }

                            if (ampInInterval)
                            {
                                tmp[i, j] = data.Channel.Payload[i, j];
                                i += rd;
                            }
                        }
                    }
                }

                // The payload is swapped only after the whole pass, so an exception caught below
                // leaves the original matrix unchanged.
                data.Channel.Payload = tmp;
            }
            catch
            { }
        }
    }
}
