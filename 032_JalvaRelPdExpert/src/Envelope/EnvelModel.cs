using System;
using System.Collections.Generic;
using System.Linq;
using JalvaRel.Data;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// The envelope model: finds the patterns of PRPD envelopes, marks noise, compares the channels'
    /// patterns (a pattern seen on several sensors at once, in phase or a third of a period apart,
    /// comes from one source) and turns the patterns into PD domains for the expert.
    /// </summary>
    public class EnvelModel
    {
        /// <summary>
        /// Finds the patterns of every envelope (smoothing over window bins). With markNoise the
        /// patterns of noise references, and the in-phase patterns of other envelopes that match them,
        /// are marked as noise. Envelopes whose patterns match share a SplitGroup.
        /// </summary>
        public EnvelModelResult ProcessEnvel(EnvelFormula formula, Envel[] envels, int window, bool markNoise)
        {
            var result = new EnvelModelResult();
            var list = envels.Where(e => e != null).ToList();
            foreach (var envel in list)
                envel.FindCombs(formula, window);
            result.All.AddRange(list);
            for (int i = 0; i < list.Count; i++)
                for (int j = i + 1; j < list.Count; j++)
                    result.Comparsion.Add(Compare(formula, list[i], list[j]));

            if (markNoise)
            {
                foreach (var noise in list.Where(e => e.Type == EnvelType.Noise))
                    foreach (var comb in noise.Combs)
                        comb.IsMarkedAsNoise = true;
                foreach (var c in result.Comparsion.Where(c => c.A.Type != c.B.Type))
                    for (int k = 0; k < c.SimilarA.Count; k++)
                        if (EnvelPattern.PhaseGroup(c.SimilarA[k], c.SimilarB[k]) == 0)
                            c.SimilarA[k].IsMarkedAsNoise = c.SimilarB[k].IsMarkedAsNoise = true;
            }

            var group = list.ToDictionary(e => e, e => 0);
            int next = 0;
            foreach (var envel in list)
            {
                if (group[envel] != 0)
                    continue;
                group[envel] = ++next;
                var queue = new Queue<Envel>(new[] { envel });
                while (queue.Count > 0)
                {
                    var current = queue.Dequeue();
                    foreach (var c in result.Comparsion.Where(c => c.SimilarA.Count > 0 && (c.A == current || c.B == current)))
                    {
                        var other = c.A == current ? c.B : c.A;
                        if (group[other] == 0)
                        {
                            group[other] = next;
                            queue.Enqueue(other);
                        }
                    }
                }
            }
            foreach (var envel in list)
                envel.SplitGroup = group[envel];
            return result;
        }

        /// <summary>
        /// The envelope result judged for an equipment type.
        /// </summary>
        public static EnvelModelResultReference Analize(EnvelModelResult result, GeneralEquipmentType equipmentType)
        {
            return new EnvelModelResultReference(result, equipmentType);
        }

        /// <summary>
        /// One PD domain per pattern of a signal envelope not marked as noise (the channel's usable
        /// pulses in the pattern's humps), diagnosed by the defect rules of the settings for the
        /// equipment type. False when no domain came out.
        /// </summary>
        public static bool Convert(EnvelModelResult result, GeneralEquipmentType equipmentType, IPdDevice<IComplexPulse> device, PdExpertSettings settings, out PdExpertResult expertResult)
        {
            settings = settings ?? new PdExpertSettings();
            expertResult = new PdExpertResult(settings);
            settings.CurrentEquipmentType = equipmentType;
            if (result == null || device == null)
                return false;
            foreach (var envel in result.All.Where(e => e.Type == EnvelType.Signal))
            {
                var channel = device.FirstOrDefault(c => c.Number == envel.Channel);
                if (channel == null)
                    continue;
                foreach (var comb in envel.ActualCombs.Where(c => !c.IsMarkedAsNoise))
                {
                    var bins = new HashSet<int>(comb.Bins());
                    var pulses = channel.Where(p => p.CanUsePulse() && bins.Contains(EnvelTools.Bin(p.Phase))).ToArray();
                    if (pulses.Length == 0)
                        continue;
                    PdExpert.AddAnalized(expertResult, new PDDomain(channel.Number, channel, pulses) { Tag = comb }, settings);
                }
            }
            return expertResult.Groups.Count > 0;
        }

        /// <summary>
        /// The envelope analysis of a cable's channels (from their matrices with useMatrix where they
        /// have one, else from their pulses) and the expert's diagnosis of the patterns found.
        /// </summary>
        public static PdExpertResult AnalizeCable(IPdDevice<IComplexPulse> device, PdExpertSettings settings, IEnumerable<uint> channels, out EnvelModelResult envelResult, bool useMatrix)
        {
            var wanted = new HashSet<uint>(channels ?? Enumerable.Empty<uint>());
            var envels = device.Where(c => wanted.Contains((uint)c.Number)).Select(c =>
            {
                var matrix = useMatrix ? device.Matrix?.FirstOrDefault(m => m.Channel == c.Number && m.IsEnabled) : null;
                return matrix != null ? EnvelTools.GetEnvel(matrix) : EnvelTools.GetEnvel(c);
            }).ToArray();
            envelResult = new EnvelModel().ProcessEnvel(EnvelFormula.GetDefaultFormula(envels), envels, 9, true);
            Convert(envelResult, GeneralEquipmentType.Cable, device, settings, out var expertResult);
            return expertResult;
        }

        private static EnvelComparsion Compare(EnvelFormula formula, Envel a, Envel b)
        {
            var comparsion = new EnvelComparsion(a, b);
            var free = b.ActualCombs.ToList();
            foreach (var pa in a.ActualCombs)
            {
                var pb = free.FirstOrDefault(p => Matches(formula, pa, p));
                if (pb == null)
                    continue;
                free.Remove(pb);
                comparsion.SimilarA.Add(pa);
                comparsion.SimilarB.Add(pb);
            }
            return comparsion;
        }

        private static bool Matches(EnvelFormula formula, EnvelPattern a, EnvelPattern b)
        {
            var third = Envel.Bins / 3.0;
            var shift = ((b.A - a.A) % Envel.Bins + Envel.Bins) % Envel.Bins;
            var residual = Math.Abs(shift - Math.Round(shift / third) * third);
            var width = Math.Max(a.WidthA + a.WidthB, b.WidthA + b.WidthB);
            return residual <= formula.PhaseTolerance && width > 0 && Math.Abs(a.WidthA + a.WidthB - b.WidthA - b.WidthB) <= formula.WidthTolerance * width;
        }
    }
}
