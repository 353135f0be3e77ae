/*
 * Computes partial-discharge summary values for a channel: a pulse rate per second, a peak
 * amplitude with its phase, and a count-weighted average amplitude. The two public overloads turn
 * either a pulse list or a phase/amplitude matrix into selector delegates for the generic routine.
 * That routine sums counts and weighted amplitudes, builds a 128-bin phase histogram and takes the
 * phase from the strongest local maximum that FindLocalMaximaMinima finds. If the owning device
 * then exposes a transport matrix, its header for the same channel replaces the rate, peak and
 * average, while the phase stays the one from the histogram.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalvaRel.Data;
using JalvaRel.Data.CommonDataModel;

namespace TORROZO.Conversion
{
    /// <summary>
    /// Stateless: every member is static and no fields are shared.
    /// </summary>
    public class AdditionalParameterCalculation
    {
        /// <summary>
        /// Reads the header of the first parsed channel whose number matches, or returns null if
        /// none matches. The rate is ActualPulseCount divided by MaxCycle/Freq, so MaxCycle 100 and
        /// Freq 50 give a divisor of 2, and 1000 pulses give 500. Without a PRPS appendix the rate
        /// stays 0. DataType 1 multiplies values by 1000, DataType 6 converts them from dBuV to mV,
        /// and any other type keeps them as read. The RMS value is returned in the pdAvgLinear
        /// slot.
        /// </summary>
        private static (double pdPeakLinear, double pdAvgLinear, double pulseCount)? PeakAndRmsFromTransportMatrix(TransportMatrix source, int channel, bool isFullPrpd)
        {
            foreach (var ch in TransportMatrix.ParseMultichannel(source))
            {
                if (ch.Header.Channel != channel) continue;
                var rmsLinear = ch.Header.Rms;
                var peakLinear = ch.Header.Peak;
                var peakPrpd = ch.Header.PeakPrpd;
                var rmsPrpd = ch.Header.RmsPrpd;
                var pulseCount = 0.0;
                var maxCycle = ch.GetPrpsAppendix();
                if (maxCycle != null) pulseCount = maxCycle.Header.ActualPulseCount / (maxCycle.Header.MaxCycle / ch.Header.Freq);
                switch (ch.Header.DataType)
                {
                    case 1:
                        peakLinear = ch.Header.Peak * 1000.0;
                        rmsLinear = ch.Header.Rms * 1000.0;
                        peakPrpd = ch.Header.PeakPrpd * 1000.0;
                        rmsPrpd = ch.Header.RmsPrpd * 1000.0;
                        break;
                    case 6:
                        peakLinear = StandardUnitConverter.ConvertDBuVToMv(ch.Header.Peak);
                        rmsLinear = StandardUnitConverter.ConvertDBuVToMv(ch.Header.Rms);
                        peakPrpd = StandardUnitConverter.ConvertDBuVToMv(ch.Header.PeakPrpd);
                        rmsPrpd = StandardUnitConverter.ConvertDBuVToMv(ch.Header.RmsPrpd);
                        break;
                }
                if (isFullPrpd) return (peakLinear, rmsLinear, pulseCount);
                return (peakPrpd, rmsPrpd, pulseCount);
            }
            return null;
        }

        /// <summary>
        /// Дополнительный расчет параметров по отфильтрованному набору импульсов
        /// </summary>
        /// <param name="filtered">Набор PD-импульсов, отфильтрованных по продолжительности</param>
        /// <param name="channel">Канал, по которому выполняется расчет</param>
        /// <param name="pulseCount">[OUT] Генерация ЧР, Рср</param>
        /// <param name="pDPhase">[OUT] Фаза, соответствующая максимуму спектра ЧР</param>
        /// <param name="pDPeak">[OUT] Амплитуда, соответствующая максимуму спектра ЧР, пик PRPD</param>
        /// <param name="pdAvg">[OUT] Средняя амплитуда, Uср</param>
        public static void CalculateAdditionalParameters(IEnumerable<IComplexPulse> filtered, IPdChannel<IComplexPulse> channel,
            float min, float max, 
            out float pulseCount, out float pDPhase, out float pDPeak, out float pdAvg)
        {
            // Each pulse has weight 1 and supplies its Phase and ActualAmplitude. Amplitudes are
            // summed linearly for HF or line-filter channels and converted from dBuV otherwise.
            CalculateAdditionalParameters(filtered, channel.IsHF || channel.MeasurementType == MeasurementType.LineFilter,
                i => (float)i.Phase,
                i => (float)i.ActualAmplitude,
                i => 1, (float)channel.MeasureLength, min, max, out pulseCount, out pDPhase, out pDPeak, out pdAvg);
            // Without a transport matrix, or without a matching channel in it, the pulse-based
            // results stand unchanged.
            var source = ((IPdDevice)channel.Owner)?.TransportMatrixSource;
            if (source != null)
            {
                // Passing false selects PeakPrpd and RmsPrpd. pDPhase is not overwritten and keeps
                // the histogram phase.
                var values = PeakAndRmsFromTransportMatrix(source, channel.Number, false);
                if (values.HasValue)
                {
                    pulseCount = (float)values.Value.pulseCount;
                    pDPeak = (float)values.Value.pdPeakLinear;
                    pdAvg = (float)values.Value.pdAvgLinear;
                }
            }
        }
        /// <summary>
        /// Maps value linearly from [min,max] onto [minScale,maxScale], then clamps the result. NaN
        /// or infinity, as when max equals min, yields minScale. For example, Scale(64, 0, 127, 0,
        /// 360) ≈ 181.4.
        /// </summary>
        private static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            var newValue = (minScale + (value - min) / (max - min) * (maxScale - minScale));
            if (double.IsNaN(newValue) || double.IsInfinity(newValue))
                return minScale;
            if (newValue < minScale)
                return minScale;
            
            if (newValue > maxScale)
                return maxScale;
            return newValue;
        }

        /// <summary>
        /// Float counterpart of Scale, with the same mapping and clamping. It is used for histogram
        /// bin indexes and for converting a bin back to a phase.
        /// </summary>
        private static float ScaleF(float value, float min, float max, float minScale, float maxScale)
        {
            var newValue = (minScale + (value - min) / (max - min) * (maxScale - minScale));
            if (float.IsNaN(newValue) || float.IsInfinity(newValue))
                return minScale;
            if (newValue < minScale)
                return minScale;
            if (newValue > maxScale)
                return maxScale;
            return newValue;
        }

        /// <summary>
        /// Дополнительный расчет параметров на основе количества и интенсивности ЧР
        /// </summary>
        /// <param name="fullPrpd">Матрица ЧР</param>
        /// <param name="pulseCount">[OUT] Генерация ЧР, Рср</param>
        /// <param name="pDPhase">[OUT] Фаза, соответствующая максимуму спектра ЧР</param>
        /// <param name="pDPeak">[OUT] Амплитуда, соответствующая максимуму спектра ЧР, пик PRPD</param>
        /// <param name="pdAvg">[OUT] Средняя амплитуда, Uср</param>
        public static void CalculateAdditionalParameters(IPdMatrix fullPrpd,
            float min, float max,
            out float pulseCount, out float pDPhase, out float pDPeak, out float pdAvg)
        {
            // Each matrix cell gets a phase by mapping column X over 0..Mx-1 onto 0..360, and an
            // amplitude by mapping row Y over 0..My-1 onto MinAmp..MaxAmp. Its Count is the
            // weight.
            CalculateAdditionalParameters<DevicePdMatrixItem>(fullPrpd.Items, fullPrpd.IsHf || fullPrpd.MeasurementType == MeasurementType.LineFilter,
                i => (float)Scale(i.X, 0, fullPrpd.Mx - 1, 0, 360),
                i => (float)Scale(i.Y, 0, fullPrpd.My - 1, fullPrpd.MinAmp, fullPrpd.MaxAmp),
                i => i.Count, (float)fullPrpd.MeasurementLenght, min, max, out pulseCount, out pDPhase, out pDPeak, out pdAvg);
            var source = fullPrpd.Owner?.Owner.TransportMatrixSource;
            if (source != null)
            {
                // Passing true selects the full Peak and Rms header values, not the PRPD ones used
                // by the pulse overload.
                var values = PeakAndRmsFromTransportMatrix(source, fullPrpd.Channel, true);
                if (values.HasValue)
                {
                    pulseCount = (float)values.Value.pulseCount;
                    pDPeak = (float)values.Value.pdPeakLinear;
                    pdAvg = (float)values.Value.pdAvgLinear;
                }
            }
        }
        /// <summary>
        /// pDPeak starts at min, so if no amplitude exceeds min, pDPeak stays at min and the
        /// provisional phase stays 0. secondDuration converts the summed count into a per-second
        /// rate.
        /// </summary>
        public static void CalculateAdditionalParameters<T>(IEnumerable<T> pulseInfo, bool isLinear,
            Func<T, float> phaseSelector, Func<T, float> ampSelector, Func<T, int> countSelector,
            float secondDuration, float min, float max,
            out float pulseCount, out float pDPhase, out float pDPeak, out float pdAvg)
        {
            pulseCount = 0f;
            pDPhase = 0f;
            pDPeak = min;
            // The running sum starts at zero, so only the pulse amplitudes enter the average.
            pdAvg = 0f;
            // Each of the 128 phase bins accumulates count-weighted amplitude on a linear scale.
            // dBuV amplitudes are converted to mV before they are added.
            var prpd = new float[128];
            foreach (var item in pulseInfo)
            {
                var phase = phaseSelector(item);
                var amp = ampSelector(item);
                var count = countSelector(item);
                pulseCount += count;
                // The strict comparison keeps the first item that reaches the highest amplitude.
                // This phase is provisional and is replaced below when a histogram maximum is
                // found.
                if (amp > pDPeak)
                {
                    pDPeak = amp;
                    pDPhase = phase;
                }
                pdAvg += amp * count;
                // Phases 0..360 map onto bins 0..127 and are rounded. For example, 90 gives 31.75,
                // which rounds to bin 32. Out-of-range phases clamp to bin 0 or 127.
                var phaseIndex = (int)Math.Round(ScaleF(phase, 0f, 360f, 0, prpd.Length - 1));
                prpd[phaseIndex] += (float)(isLinear ? amp * count : StandardUnitConverter.ConvertDBuVToMvUnchecked(amp) * count);
            }
            // A range of 32 means each bin is compared with 16 bins before it and up to 31 after
            // it.
            var localMaximumSearchRange = prpd.Length / 4;
            var localMaximumIndexes = FindLocalMaximaMinima(prpd, localMaximumSearchRange, false);
            // Among the local maxima, the bin with the largest sum wins, and the first one wins on
            // ties. Its index maps back to a phase, so bin 64 gives 64/127·360 ≈ 181.4.
            if (localMaximumIndexes.Count > 0)
            {
                var maxLocalMaximum = float.MinValue;
                foreach (var index in localMaximumIndexes)
                {
                    if (prpd[index] > maxLocalMaximum)
                    {
                        maxLocalMaximum = prpd[index];
                        pDPhase = ScaleF(index, 0f, prpd.Length - 1, 0f, 360f);
                    }
                }
            }
            // With no items pulseCount is 0, so pdAvg becomes 0/0, which is NaN. A secondDuration
            // of 0 makes the rate infinite or NaN.
            pdAvg /= pulseCount;
            pulseCount /= secondDuration;
        }

        /// <summary>
        /// Returns the indexes whose value equals the maximum, or with addMin the minimum, of a
        /// window around the index. The window runs from rangeOfPeaks/2 before the index to
        /// rangeOfPeaks-1 after it, clipped to the array. If rangeOfPeaks is 0 or negative, every
        /// window is empty and nothing is returned.
        /// </summary>
        public static IList<int> FindLocalMaximaMinima(float[] values, int rangeOfPeaks, bool addMin = true)
        {
            var localMaximaMinimaIndexes = new List<int>();
            var halfRange = rangeOfPeaks / 2;
            int localRangeStart, localRangeEnd;
            int indexOfLocalValue = 0;
            float previousLocalValue = float.MinValue;
            int indexOfPreviousLocalValue = 0;


            for (int i = 0; i < values.Length; i++)
            {
                var localValue = values[i];
                var localRangeMin = float.MaxValue;
                var localRangeMax = float.MinValue;
                var delta = 0;
                localRangeStart = Math.Max(i - halfRange, 0);
                localRangeEnd = Math.Min(i + rangeOfPeaks, values.Length);
                for (int j = localRangeStart; j < localRangeEnd; j++)
                {
                    if (values[j] > localRangeMax)
                        localRangeMax = values[j];
                    if (values[j] < localRangeMin)
                        localRangeMin = values[j];
                    delta++;
                }
                if (delta == 0)
                    continue;
                // A run of equal values right after a reported index is skipped, so only the first
                // index of a flat peak is reported. Advancing indexOfPreviousLocalValue keeps the
                // run connected. At i=0 the comparison is with index -1, so the first element is
                // never skipped.
                if ((previousLocalValue == localValue && (indexOfPreviousLocalValue == i - 1)))
                {
                    indexOfPreviousLocalValue = i;
                    continue;
                }
                else if (localValue == localRangeMax)
                {
                    localMaximaMinimaIndexes.Add(i);
                    indexOfPreviousLocalValue = i;
                    previousLocalValue = localValue;
                }
                else if (addMin && localValue == localRangeMin)
                {
                    localMaximaMinimaIndexes.Add(i);
                    indexOfPreviousLocalValue = i;
                    previousLocalValue = localValue;
                }
            }
            return localMaximaMinimaIndexes;
        }
    }
}
