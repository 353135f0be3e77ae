using System.Collections.Generic;
using System;
using JalvaRel.Data;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// The PRPD pattern of a PD domain: counts by [phase, amplitude] (Mx phase cells, My amplitude
    /// cells from Min to Max) with its power figures. A pulse's energy is its amplitude for HF data,
    /// otherwise its dBm amplitude converted to volts.
    /// </summary>
    public class PDMatrix
    {
        public PDMatrix(double[,] data, double min, double max, bool isHf, double duration)
        {
            Data = data;
            Min = min;
            Max = max;
            IsHf = isHf;
            Duration = duration;
        }

        public double[,] Data { get; }
        public int Mx => Data.GetLength(0);
        public int My => Data.GetLength(1);
        public double Min { get; }
        public double Max { get; }
        public bool IsHf { get; }

        /// <summary>Measurement length in seconds.</summary>
        public double Duration { get; }

        public double TotalPower { get; set; }
        public double TotalPowerUnfiltered { get; set; }

        /// <summary>Where the pattern came from (a device IPdMatrix, or null for pulses).</summary>
        public object Source { get; set; }

        /// <summary>
        /// Maps value linearly from [a1, a2] onto [b1, b2].
        /// </summary>
        public static double Scale(double value, double a1, double a2, double b1, double b2)
        {
            return (value - a1) / (a2 - a1) * (b2 - b1) + b1;
        }

        /// <summary>
        /// The pattern of a transfer matrix. One made from a device matrix counts as converted from the
        /// channel's matrix and takes its sensitivity.
        /// </summary>
        public static PDMatrix Convert(TransferMatrix tm, double energy)
        {
            var data = new double[tm.Matrix.GetLength(0), tm.Matrix.GetLength(1)];
            for (int i = 0; i < data.GetLength(0); i++)
                for (int j = 0; j < data.GetLength(1); j++)
                    data[i, j] = tm.Matrix[i, j];
            return new PDMatrix(data, tm.Min, tm.Max, tm.IsHf, tm.Duration)
            {
                Source = tm.Source,
                TotalPower = energy,
                ConversionType = tm.Source != null ? MatricConversionType.Channel : MatricConversionType.Normal,
                Sens = tm.Source != null && tm.Source.Sens > 0 ? tm.Source.Sens : 1,
            };
        }

        public MatricConversionType ConversionType { get; set; }

        /// <summary>
        /// HF patterns are in volts, others in dBm.
        /// </summary>
        public PDMatrixScaleType ScaleType => IsHf ? PDMatrixScaleType.Amplitude : PDMatrixScaleType.Decibel;

        /// <summary>
        /// Sensitivity of the channel (nC per volt for HF).
        /// </summary>
        public double Sens { get; set; } = 1;

        /// <summary>
        /// Q02, in nC (times Sens) for an HF pattern when convertVToNC is set.
        /// </summary>
        public double CalculateQ02(bool convertVToNC)
        {
            var q02 = CalculateQ02();
            return convertVToNC && ScaleType == PDMatrixScaleType.Amplitude ? q02 * Sens : q02;
        }

        public double AmplitudeOf(int column) => Scale(column, 0, Math.Max(1, My - 1), Min, Max);

        private double Energy(double amp, double count) => (IsHf ? amp : amp.FromDbmsVolts()) * count;

        /// <summary>
        /// Power and count-weighted mean amplitude of the cells with phase index in
        /// [phase.From, phase.To) and amplitude index in [amp.From, amp.To).
        /// </summary>
        public void GetPower(PdRange phase, PdRange amp, out double power, out double avgAmp)
        {
            power = 0;
            double sum = 0, count = 0;
            for (int i = Math.Max(0, (int)phase.From); i < Math.Min(Mx, (int)phase.To); i++)
                for (int j = Math.Max(0, (int)amp.From); j < Math.Min(My, (int)amp.To); j++)
                {
                    var c = Data[i, j];
                    if (c == 0) continue;
                    var a = AmplitudeOf(j);
                    power += Energy(a, c);
                    sum += a * c;
                    count += c;
                }
            avgAmp = count > 0 ? sum / count : 0;
        }

        public double CalculateAvgAmp()
        {
            GetPower(new PdRange(0, Mx), new PdRange(0, My), out _, out var avgAmp);
            return avgAmp;
        }

        /// <summary>
        /// The amplitude exceeded at a rate of 0.2 pulses per second (at least by the largest
        /// pulse): counts are summed from the top amplitude down until they reach 0.2 * Duration.
        /// An empty pattern gives Min.
        /// </summary>
        public double CalculateQ02()
        {
            var needed = Math.Max(1, 0.2 * Duration);
            double count = 0;
            for (int j = My - 1; j >= 0; j--)
            {
                for (int i = 0; i < Mx; i++)
                    count += Data[i, j];
                if (count >= needed)
                    return AmplitudeOf(j);
            }
            return Min;
        }
    
        /// <summary>
        /// The pulses that fall into the pattern's non-empty cells (phase across, amplitude between Min and Max up).
        /// </summary>
        public IEnumerable<IComplexPulse> UseAsMask(IEnumerable<IComplexPulse> pulses)
        {
            foreach (var pulse in pulses)
            {
                var i = (int)Math.Floor((pulse.Phase % 360 + 360) % 360 / 360 * Mx);
                var j = (int)Math.Round(Scale(pulse.ActualAmplitude, Min, Max, 0, Math.Max(1, My - 1)));
                if (i >= 0 && i < Mx && j >= 0 && j < My && Data[i, j] > 0)
                    yield return pulse;
            }
        }
}
}
