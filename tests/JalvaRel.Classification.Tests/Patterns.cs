/*
 * Generates seeded synthetic PD pulse sets for three classes and turns them into channels,
 * transfer matrices or measured device matrices. It also provides labelled feature examples and
 * expert settings for classification tests. The same seed always gives the same pulses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Classification;
using JalvaRel.Data;
using JalvaRel.PdExpert;

namespace JalvaRel.Classification.Tests
{
    /// <summary>
    /// Made-up PD patterns (HF, amplitudes in mV, 50 Hz) and the expert settings the tests use.
    /// </summary>
    internal static class Patterns
    {
        /// <summary>
        /// These strings are both the example labels and the Class keys of the mappings, so they
        /// must match exactly.
        /// </summary>
        public const string Corona = "1 - corona";
        public const string Internal = "4 - internal discharge";
        public const string Disturbance = "6 - external disturbance";

        /// <summary>
        /// Time is in seconds, and both arrival times report it multiplied by 1000. Delay and
        /// duration are zero.
        /// </summary>
        private class Pulse : IComplexPulse
        {
            public double Phase { get; set; }
            public double Amplitude { get; set; }
            public double Time { get; set; }
            public double ActualAmplitude => Amplitude;
            public double ActualTimeOfArrival => Time * 1000;
            public double TimeOfArrival => Time * 1000;
            public FilterState FilterState { get; set; }
            public IPdChannel<IComplexPulse> Owner { get; set; }
            public double AdditionalShift { get; set; }
            public float TimeDelay => 0;
            public float Duration => 0;
        }

        /// <summary>
        /// Box–Muller standard normal. 1 - NextDouble lies in (0,1], so the log never sees 0.
        /// </summary>
        private static double Gauss(Random r) => Math.Sqrt(-2 * Math.Log(1 - r.NextDouble())) * Math.Cos(2 * Math.PI * r.NextDouble());

        /// <summary>Corona: one narrow cluster at the negative peak (270 degrees), steady amplitude.</summary>
        public static IEnumerable<Tuple<double, double>> CoronaPulses(Random r, int n = 400) =>
            Enumerable.Range(0, n).Select(i => Tuple.Create(270 + 8 * Gauss(r), 20 + 2 * Gauss(r)));

        /// <summary>Internal discharge: clusters in both half-periods, amplitudes spread.</summary>
        public static IEnumerable<Tuple<double, double>> InternalPulses(Random r, int n = 400) =>
            Enumerable.Range(0, n).Select(i => Tuple.Create((i % 2 == 0 ? 45 : 225) + 15 * Gauss(r), 10 + 50 * r.NextDouble()));

        /// <summary>External disturbance: any phase, any amplitude.</summary>
        public static IEnumerable<Tuple<double, double>> DisturbancePulses(Random r, int n = 400) =>
            Enumerable.Range(0, n).Select(i => Tuple.Create(360 * r.NextDouble(), 5 + 50 * r.NextDouble()));

        /// <summary>
        /// Phases are wrapped into 0..360, so -10 becomes 350. Pulses are spaced 5 ms apart, and a
        /// null device gives a free-standing channel.
        /// </summary>
        public static PdChannel<IComplexPulse> Channel(PdChannelCollection<IComplexPulse> device, int number, IEnumerable<Tuple<double, double>> pulses)
        {
            var channel = new PdChannel<IComplexPulse>(number, device) { IsEnabled = true, IsHF = true };
            int i = 0;
            foreach (var p in pulses)
                channel.Add(new Pulse { Phase = (p.Item1 + 360) % 360, Amplitude = p.Item2, Time = 0.005 * i++, Owner = channel });
            device?.Add(number, channel);
            return channel;
        }

        public static TransferMatrix Matrix(IEnumerable<Tuple<double, double>> pulses) =>
            TransferMatrix.Convert(Channel(null, 0, pulses), 256, 128, true);

        /// <summary>A measured device matrix (64 phase by 32 amplitude cells, 0..60 mV, 2 s).</summary>
        public static DevicePdMatrix DeviceMatrix(IEnumerable<Tuple<double, double>> pulses)
        {
            // The pulses are materialised because the sources draw from Random lazily. Enumerating
            // them twice, for Max and for GroupBy, would produce different pulses.
            pulses = pulses.ToList();
            var m = new DevicePdMatrix { Channel = 0, IsEnabled = true, IsHf = true, Mx = 64, My = 32, MinAmp = 0, MaxAmp = 60, MeasurementLenght = 2, Amplitude = pulses.Max(p => p.Item2) };
            // Phase 0..360 maps to bin round(p/360·63)%64, and amplitude is clamped to 0..60 and
            // mapped to round(a/60·31). Phase 270 with 20 mV goes to cell (47, 10).
            foreach (var g in pulses.GroupBy(p => Tuple.Create((int)Math.Round(p.Item1 / 360 * 63) % 64, (int)Math.Round(Math.Max(0, Math.Min(60, p.Item2)) / 60 * 31))))
                m.Items.Add(new DevicePdMatrixItem { X = g.Key.Item1, Y = g.Key.Item2, Count = g.Count() });
            return m;
        }

        /// <summary>
        /// Each round adds one example per class in a fixed order. All vectors come from the given
        /// classifier, so training and test vectors match.
        /// </summary>
        public static List<ClassInfo> Examples(IPdClassifier classifier, int perClass, int seed)
        {
            var r = new Random(seed);
            var result = new List<ClassInfo>();
            for (int i = 0; i < perClass; i++)
            {
                // Matrix passes a null device to Channel, so the channel belongs to no device.
                result.Add(new ClassInfo { ClassName = Corona, Features = classifier.CalculateVector(Matrix(CoronaPulses(r))) });
                result.Add(new ClassInfo { ClassName = Internal, Features = classifier.CalculateVector(Matrix(InternalPulses(r))) });
                result.Add(new ClassInfo { ClassName = Disturbance, Features = classifier.CalculateVector(Matrix(DisturbancePulses(r))) });
            }
            return result;
        }

        /// <summary>Corona and internal discharge are defects (level 1) for HF data; disturbance is level 0.</summary>
        public static PdExpertSettings Settings(ClassifierSettings classifier, double ampThreshold = 5) => new PdExpertSettings
        {
            ClassifierSettings = classifier,
            ClassifierMappings = new List<PatternTypeMapping>
            {
                new PatternTypeMapping { Id = 1, Class = Corona, Name = "Corona", Level = 1, Thresholds = { new PatternTypeThreshold { Usage = ExpertUsage.AutoHf, AmpThreshold = ampThreshold, F12Threshold = 0.3 } } },
                new PatternTypeMapping { Id = 4, Class = Internal, Name = "Internal discharge", Level = 1, Thresholds = { new PatternTypeThreshold { Usage = ExpertUsage.AutoHf, AmpThreshold = ampThreshold } } },
                new PatternTypeMapping { Id = 6, Class = Disturbance, Name = "External disturbance", Level = 0 },
            },
        };
    }
}
