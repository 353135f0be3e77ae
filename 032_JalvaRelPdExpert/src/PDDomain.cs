using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JalvaRel.Data;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// A group of PD pulses of one channel (one source) with its PRPD pattern, its classification
    /// and the defects diagnosed for it. Enumerates its pulses (none for a domain made from a matrix).
    /// </summary>
    public class PDDomain : IEnumerable<IComplexPulse>
    {
        public const int DefaultPhaseCells = 256;
        public const int DefaultAmplitudeCells = 128;

        public PDDomain(int channel, PdChannel<IComplexPulse> owner, PDMatrix matrix)
        {
            Channel = channel;
            Owner = owner;
            Matrix = matrix;
            Pulses = new IComplexPulse[0];
        }

        /// <summary>
        /// The pattern is counted from the given pulses.
        /// </summary>
        public PDDomain(int channel, PdChannel<IComplexPulse> owner, IEnumerable<IComplexPulse> pulses)
        {
            Channel = channel;
            Owner = owner;
            Pulses = pulses.ToArray();
            Matrix = Count(Pulses);
            FreqAvg = MeanFrequency(Pulses);
        }

        /// <summary>
        /// The pattern is counted from the given pulses of a channel known by its interface (the pulses' Owner).
        /// </summary>
        public PDDomain(int channel, IPdChannel<IComplexPulse> owner, IEnumerable<IComplexPulse> pulses)
            : this(channel, owner as PdChannel<IComplexPulse>, pulses)
        {
        }

        public int Channel { get; }
        public PdChannel<IComplexPulse> Owner { get; }
        public IComplexPulse[] Pulses { get; private set; }
        public PDMatrix Matrix { get; private set; }
        public PDDomainClassifierResult ClassificationResult { get; set; }
        public List<DefectDiagnosticResult> DefectDescription { get; } = new List<DefectDiagnosticResult>();

        /// <summary>
        /// Set by the caller (e.g. the index of the domain in its channel).
        /// </summary>
        public object Tag { get; set; }

        /// <summary>
        /// Mean pulse frequency, MHz (0: not known): of the domain's pulses on HF channels that keep a form, each form's
        /// frequency as the form viewer gives it (PulseFrequencyCalculator at the device's sampling period). Counted
        /// when the domain is made from pulses or joined.
        /// </summary>
        public double FreqAvg { get; set; }

        private static double MeanFrequency(IEnumerable<IComplexPulse> pulses) => pulses
            .Where(p => p.Owner?.IsHF == true && (p as IPulseSource)?.Points?.Count > 0)
            .Select(p => PulseFrequencyCalculator.GetFrequencyMhz(((IPulseSource)p).Points.Select(i => (double)i.Y).ToArray(),
                p.Owner.Owner?.WaveformSamplingPeriod ?? 10, true))
            .Where(f => !double.IsNaN(f)).DefaultIfEmpty().Average();

        /// <summary>
        /// Whether a defect (not the unclassified entry) was found for the domain.
        /// </summary>
        public bool GotDefect => DefectDescription.SelectMany(d => d.Items).Any(i => i.IsDefect && i.Defect != null && i.Defect.Id != int.MaxValue);

        /// <summary>
        /// Adds the pulses of another domain and counts the pattern again; for domains without pulses
        /// the cells of equal-sized patterns are added.
        /// </summary>
        public void Join(PDDomain other)
        {
            if (other == null)
                return;
            if (Pulses.Length > 0 || other.Pulses.Length > 0)
            {
                Pulses = Pulses.Concat(other.Pulses).ToArray();
                var joined = Count(Pulses);
                joined.Source = Matrix?.Source;
                joined.TotalPower = (Matrix?.TotalPower ?? 0) + (other.Matrix?.TotalPower ?? 0);
                Matrix = joined;
                FreqAvg = MeanFrequency(Pulses);
            }
            else if (Matrix != null && other.Matrix != null && Matrix.Mx == other.Matrix.Mx && Matrix.My == other.Matrix.My)
            {
                for (int i = 0; i < Matrix.Mx; i++)
                    for (int j = 0; j < Matrix.My; j++)
                        Matrix.Data[i, j] += other.Matrix.Data[i, j];
                Matrix.TotalPower += other.Matrix.TotalPower;
            }
        }

        /// <summary>
        /// The domain as (phase, amplitude, count, energy) points: its pulses, or the cells of its
        /// pattern (phase at the cell centre). A pulse's energy is its amplitude for HF data, else its
        /// dBm amplitude in volts.
        /// </summary>
        internal List<(double phase, double amp, double count, double energy)> GetPoints()
        {
            var hf = IsHf;
            if (Pulses.Length > 0)
                return Pulses.Select(p => (p.Phase, p.ActualAmplitude, 1.0, Energy(p.ActualAmplitude, hf))).ToList();
            var result = new List<(double, double, double, double)>();
            if (Matrix == null)
                return result;
            for (int i = 0; i < Matrix.Mx; i++)
                for (int j = 0; j < Matrix.My; j++)
                {
                    var c = Matrix.Data[i, j];
                    if (c <= 0)
                        continue;
                    var amp = Matrix.AmplitudeOf(j);
                    result.Add(((i + 0.5) * 360.0 / Matrix.Mx, amp, c, c * Energy(amp, hf)));
                }
            return result;
        }

        internal bool IsHf => Owner?.IsHF ?? Matrix?.IsHf ?? false;

        /// <summary>
        /// Length of the measurement the Q02 rate is counted over.
        /// </summary>
        internal double Duration => Pulses.Length > 0 ? Owner?.MeasureLength ?? 0 : Matrix?.Duration ?? 0;

        private static double Energy(double amp, bool hf) => hf ? Math.Abs(amp) : amp.FromDbmsVolts();

        private PDMatrix Count(IComplexPulse[] pulses)
        {
            var tm = TransferMatrix.FromPulses(pulses, Owner?.IsHF ?? false, DefaultPhaseCells, DefaultAmplitudeCells, Owner?.Owner?.Period ?? 0);
            var matrix = PDMatrix.Convert(tm, 0);
            matrix.Sens = Owner != null && Owner.Sens > 0 ? Owner.Sens : 1;
            return matrix;
        }

        public IEnumerator<IComplexPulse> GetEnumerator() => ((IEnumerable<IComplexPulse>)Pulses).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
