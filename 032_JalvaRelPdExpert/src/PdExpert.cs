using System;
using System.Collections.Generic;
using System.Linq;
using JalvaRel.Data;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// The PD expert: splits a device's data into PD domains (one per enabled channel, from its pulses
    /// or, in Matrix/Decompose mode, from its device matrix) and diagnoses each domain by the defect
    /// rules of the settings and, when a classifier plug-in is installed and the settings hold a
    /// classifier, by the classifier too.
    /// A defect is found when one of its rule groups passes on the figures of its zones (moved by the
    /// defect's PhaseShift; with triple shift also by 120° and 240°, the best shift kept). A domain
    /// with power in which no defect is found gets the unclassified entry (Id int.MaxValue,
    /// DefaultName).
    /// </summary>
    public class PdExpert
    {
        /// <summary>
        /// Name of the unclassified entry, in the UI culture of the last SetDefaultName.
        /// </summary>
        public static string DefaultName { get; private set; } = Properties.Resources.DefaultDefectName;

        public static void SetDefaultName()
        {
            DefaultName = Properties.Resources.DefaultDefectName;
        }

        public ProcessingMode Mode { get; set; }

        /// <summary>
        /// With filters only the pulses the filters accept are used; otherwise all but side pulses.
        /// </summary>
        public bool UseFilters { get; set; } = true;

        /// <summary>
        /// Channels to analyse; null or empty for every enabled channel.
        /// </summary>
        public uint[] EnabledChannels { get; set; }

        public PdExpertResult Analize(IPdDevice<IComplexPulse> device, PdExpertSettings settings)
        {
            var result = new PdExpertResult(settings);
            if (device == null || settings == null)
                return result;
            if (settings.Defects.Count > 0)
            {
                foreach (var channel in device.Where(c => c.IsEnabled))
                {
                    if (EnabledChannels != null && EnabledChannels.Length > 0 && !EnabledChannels.Contains((uint)channel.Number))
                        continue;
                    var domain = CreateDomain(device, channel);
                    if (domain != null)
                        AddAnalized(result, domain, settings);
                }
            }
            var classifier = GetClassifier(settings);
            if (classifier != null)
            {
                var classified = classifier.Analize(device, settings, Mode, EnabledChannels, UseFilters);
                foreach (var channel in classified.Groups)
                    foreach (var domain in channel.Value)
                        result.AddDomain(channel.Key, domain);
            }
            return result;
        }

        /// <summary>
        /// Diagnoses one domain for every use of the classifier (ExpertUsage.All).
        /// </summary>
        public List<DefectDiagnosticResult> Analize(PDDomain domain, PdExpertSettings settings, bool tripleShift)
        {
            return Analize(domain, settings, tripleShift, ExpertUsage.All);
        }

        /// <summary>
        /// Diagnoses one domain: one result with an item per defect (and the unclassified item), then
        /// the classifier's results for the usage.
        /// </summary>
        public List<DefectDiagnosticResult> Analize(PDDomain domain, PdExpertSettings settings, bool tripleShift, ExpertUsage usage)
        {
            var result = new List<DefectDiagnosticResult>();
            if (domain == null || settings == null)
                return result;
            if (settings.Defects.Count > 0)
                result.Add(AnalizeRules(domain, settings, tripleShift));
            var classifier = GetClassifier(settings);
            if (classifier != null)
            {
                var tm = domain.Matrix?.Source is IPdMatrix matrix
                    ? TransferMatrix.Convert(matrix, PhaseCells, AmplitudeCells, UseFilters)
                    : TransferMatrix.FromPulses(domain.Pulses, domain.IsHf, PhaseCells, AmplitudeCells, domain.Owner?.Owner?.Period ?? 0);
                result.AddRange(classifier.Analize(domain, settings, tm, usage));
            }
            return result;
        }

        /// <summary>
        /// A domain of the channel taken as it is from a transfer matrix (no conversion).
        /// </summary>
        public PDDomain ConvertTransferMatrix(TransferMatrix tm, PdChannel<IComplexPulse> channel)
        {
            if (tm == null || tm.Matrix == null)
                return null;
            var matrix = PDMatrix.Convert(tm, 0);
            matrix.ConversionType = MatricConversionType.none;
            return new PDDomain(channel?.Number ?? 0, channel, matrix);
        }

        private const int PhaseCells = PDDomain.DefaultPhaseCells;
        private const int AmplitudeCells = PDDomain.DefaultAmplitudeCells;

        private PDDomain CreateDomain(IPdDevice<IComplexPulse> device, PdChannel<IComplexPulse> channel)
        {
            if (Mode == ProcessingMode.Matrix || Mode == ProcessingMode.Decompose)
            {
                var source = device.Matrix?.FirstOrDefault(m => m.Channel == channel.Number && m.IsEnabled);
                if (source != null)
                {
                    var tm = TransferMatrix.Convert(source, PhaseCells, AmplitudeCells, UseFilters);
                    return new PDDomain(channel.Number, channel, PDMatrix.Convert(tm, source.Energy));
                }
            }
            var pulses = UseFilters ? channel.Where(p => p.CanUsePulse()) : channel.Where(p => p.FilterState != FilterState.Side);
            return new PDDomain(channel.Number, channel, pulses);
        }

        private static IClassifierPlugin GetClassifier(PdExpertSettings settings)
        {
            var plugin = ClassifierManager.Current;
            if (plugin == null || settings.ClassifierSettings == null)
                return null;
            plugin.Init(settings);
            return plugin.CanUse ? plugin : null;
        }

        /// <summary>
        /// Diagnoses the domain by the rules, with triple shift where the settings ask it for the domain's
        /// channel, and adds it to the result under that channel.
        /// </summary>
        internal static void AddAnalized(PdExpertResult result, PDDomain domain, PdExpertSettings settings)
        {
            domain.DefectDescription.Add(AnalizeRules(domain, settings, settings.TripeShiftChannels.Contains((uint)domain.Channel)));
            result.AddDomain(domain.Channel, domain);
        }

        /// <summary>
        /// The rule diagnosis of a domain: one item per defect of the settings; an inherited defect uses
        /// the zones and rules of its base among the settings' defects. Items of a domain without power: none.
        /// </summary>
        internal static DefectDiagnosticResult AnalizeRules(PDDomain domain, PdExpertSettings settings, bool tripleShift)
        {
            var description = new DefectDiagnosticResult(domain);
            var items = description.Items;
            var points = domain.GetPoints();
            if (points.Sum(p => p.energy) <= 0)
                return description;
            var shifts = tripleShift ? new[] { 0.0, 120.0, 240.0 } : new[] { 0.0 };
            foreach (var defect in settings.Defects)
            {
                var source = defect.GetBaseDefect(settings.Defects);
                if (source == null)
                    continue;
                var best = shifts.Select(s => Check(defect, source, points, domain, s + defect.PhaseShift, s))
                    .OrderByDescending(r => r.IsDefect).ThenByDescending(r => r.DefectPower).First();
                best.IsPhaseUndefined = !tripleShift;
                items.Add(best);
            }
            if (!items.Any(i => i.IsDefect))
            {
                var unclassified = new PdDefect { Id = int.MaxValue, Name = DefaultName, Severity = PdDefectSeverity.NotDangerous };
                items.Add(new DefectDiagnosticResult.RuleDefectResult(new PdDefectPair { Calculation = unclassified, Description = unclassified }, null)
                {
                    IsDefect = true,
                    IsPhaseUndefined = true,
                    DefectPower = 100,
                });
            }
            return description;
        }

        private static DefectDiagnosticResult.RuleDefectResult Check(PdDefect defect, PdDefect source, List<(double phase, double amp, double count, double energy)> points, PDDomain domain, double zoneShift, double tripleShift)
        {
            var zones = source.Zones.OrderBy(z => z.Id).Select(z => ZoneParameters.Calculate(points, z, zoneShift, domain.IsHf, domain.Duration)).ToArray();
            var item = new DefectDiagnosticResult.RuleDefectResult(new PdDefectPair { Calculation = defect, Description = defect }, new DefectParameters(defect, zones))
            {
                Shift = tripleShift,
            };
            foreach (var group in source.RuleGroups)
                item.IsDefect |= group.Check(zones, item.PassedRules, item.MissedRules);
            var total = zones.Length > 0 ? zones[0].TotalPower : 0;
            item.DefectPower = defect.DefectPower.Calculate(zones, total);
            item.DefectReliability = defect.DefectReliability.Calculate(zones, zones.Sum(z => z.Power));
            return item;
        }
    }
}
