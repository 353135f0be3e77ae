using System;
using System.Linq;
using JalvaRel.Data;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// One found defect of a domain as the result lists show it: the channel, the defect, its share of
    /// the domain's power (PowerFromGroup) and of the channel's power (PowerAbs), its reliability, and
    /// its PD intensity Pdi (its power per second of measurement, or its power when the length is not
    /// known).
    /// </summary>
    public class ResultDescription
    {
        internal ResultDescription(PdExpertResult result, int channel, PDDomain domain, DefectDiagnosticResult.RuleDefectResult item, double channelPower)
        {
            SourceSettings = result.Settings;
            Channel = channel;
            Domain = domain;
            Item = item;
            Defect = item.Defect;
            var domainPower = domain.GetPoints().Sum(p => p.energy);
            PowerFromGroup = item.DefectPower;
            Reliability = item.DefectReliability;
            PowerAbs = channelPower > 0 ? item.DefectPower * domainPower / channelPower : 0;
            var defectPower = item.DefectPower / 100 * domainPower;
            Pdi = domain.Duration > 0 ? defectPower / domain.Duration : defectPower;
            IsPhaseUndefined = item.IsPhaseUndefined;
        }

        public PdExpertSettings SourceSettings { get; }
        public int Channel { get; }
        public PDDomain Domain { get; }
        public DefectDiagnosticResult.RuleDefectResult Item { get; }
        public PdDefect Defect { get; }
        public double Pdi { get; set; }
        public double PowerAbs { get; set; }
        public double Reliability { get; set; }
        public double PowerFromGroup { get; set; }
        public bool IsPhaseUndefined { get; }

        public string ReliabilityString => $"{Reliability:0.#}%";

        /// <summary>
        /// The phase the defect was found on under triple shift: a shift of 0° is phase A, 120° B,
        /// 240° C.
        /// </summary>
        public ChannelPhase DeterminePhaseFromShift()
        {
            var step = (int)Math.Round((((Item.Shift % 360) + 360) % 360) / 120) % 3;
            return step == 1 ? ChannelPhase.B : step == 2 ? ChannelPhase.C : ChannelPhase.A;
        }

        public override string ToString() => $"{Channel}: {Defect} {PowerAbs:0.#}%";
    }
}
