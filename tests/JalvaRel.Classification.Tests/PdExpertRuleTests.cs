/*
 * Checks the rule side of PdExpert on synthetic channels. Defects are built from phase zones and
 * power-share rules. They are matched per channel, including a channel shifted in phase, a run in
 * Matrix mode and a channel that fits no defect. The settings must also survive a .pdes file round
 * trip.
 */
using System;
using System.IO;
using System.Linq;
using JalvaRel.Data;
using JalvaRel.PdExpert;
using netExtensionLib.Xml;
using Xunit;
using static JalvaRel.Classification.Tests.Patterns;

namespace JalvaRel.Classification.Tests
{
    /// <summary>The rule side of the PD expert, as the PD-Expert windows and result providers of 021 run it.</summary>
    public class PdExpertRuleTests
    {
        /// <summary>
        /// The rule compares a zone's power share with a constant, for example Share(0, 30) for
        /// more than 30 in zone 0.
        /// </summary>
        private static Rule Share(int zone, double percent) => new Rule
        {
            V0 = new RuleVariable { Kind = RuleVariableKind.PowerShare, Zone = zone },
            FirstRelation = Rule.VariableRelation.Greater,
            V1 = new RuleVariable { Kind = RuleVariableKind.Constant, Value = percent },
        };

        /// <summary>
        /// Zone 2 mirrors zone 0 half a period later, so 15..75 gives 195..255. All rules go into
        /// one rule group.
        /// </summary>
        private static PdDefect Defect(int id, string name, double zone0From, double zone0To, params Rule[] rules)
        {
            var defect = new PdDefect { Id = id, Name = name, Severity = PdDefectSeverity.High };
            defect.Zones[0].PhaseRange = new PdRange(zone0From, zone0To);
            defect.Zones[2].PhaseRange = new PdRange(zone0From + 180, zone0To + 180);
            var group = new RuleGroup();
            foreach (var r in rules)
                group.Rules.Add(r);
            defect.RuleGroups.Add(group);
            return defect;
        }

        /// <summary>Internal discharge: power in both half-period zones; corona: one zone at 270 degrees.</summary>
        private static PdExpertSettings RuleSettings()
        {
            var settings = new PdExpertSettings { Version = "1.0" };
            settings.Defects.Add(Defect(1, "Internal", 15, 75, Share(0, 30), Share(2, 30)));
            settings.Defects.Add(Defect(2, "Corona", 250, 290, Share(0, 80)));
            return settings;
        }

        /// <summary>
        /// Single throws unless there is exactly one description for the channel.
        /// </summary>
        private static ResultDescription Found(PdExpertResult result, int channel) =>
            result.GetResultDescription(true).Single(d => d.Channel == channel);

        [Fact]
        public void RulesFindTheDefectWhoseZonesHoldThePowerTheRestIsUnclassified()
        {
            var r = new Random(5);
            var device = new PdChannelCollection<IComplexPulse>();
            Channel(device, 0, InternalPulses(r));
            Channel(device, 1, CoronaPulses(r));
            // Random disturbance fits neither defect.
            Channel(device, 2, DisturbancePulses(r));
            // Internal discharge of another phase: found only with the triple shift, at 120 degrees (phase B).
            Channel(device, 3, InternalPulses(r).Select(p => Tuple.Create(p.Item1 + 120, p.Item2)));
            var settings = RuleSettings();
            // Channel 3 is the phase-shifted internal discharge.
            settings.TripeShiftChannels.Add(3);

            var result = new PdExpert.PdExpert().Analize(device, settings);

            Assert.Equal(1, Found(result, 0).Defect.Id);
            // The power share in the defect's zones exceeds 60 here.
            Assert.True(Found(result, 0).PowerFromGroup > 60);
            Assert.Equal(2, Found(result, 1).Defect.Id);
            // Channels with no matching defect get a default entry with id int.MaxValue.
            Assert.Equal(int.MaxValue, Found(result, 2).Defect.Id);
            Assert.Equal(PdExpert.PdExpert.DefaultName, Found(result, 2).Defect.Name);
            Assert.Equal(1, Found(result, 3).Defect.Id);
            Assert.Equal(ChannelPhase.B, Found(result, 3).DeterminePhaseFromShift());
            // In Matrix mode the measured matrix of the channel is diagnosed instead of its pulses.
            device.Matrix = new MatrixCollection(device) { DeviceMatrix(InternalPulses(new Random(7))) };
            // Only channel 0 is analysed, from the measured matrix added above.
            var byMatrix = new PdExpert.PdExpert { Mode = ProcessingMode.Matrix, EnabledChannels = new uint[] { 0 } }.Analize(device, settings);
            Assert.Equal(1, Found(byMatrix, 0).Defect.Id);
            Assert.Equal(MatricConversionType.Channel, Found(byMatrix, 0).Domain.Matrix.ConversionType);
            // The failed defect of channel 0 keeps its missed rule for the details window.
            var corona = result.Groups[0].Single().DefectDescription.SelectMany(d => d.Items).Single(i => i.Defect.Id == 2);
            Assert.False(corona.IsDefect);
            Assert.Single(corona.MissedRules);
        }

        [Fact]
        public void PdesFileKeepsDefectsZonesAndRules()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdes");
            try
            {
                // The same settings are written and then read back from a temporary file, which is
                // always deleted.
                RuleSettings().FileSerializeAs(path);
                // As PdExpertFileResultProvider reads it.
                var loaded = path.FileDeserializeAs<PdExpertSettings>();

                Assert.Equal("1.0", loaded.Version);
                Assert.Equal(new[] { 1, 2 }, loaded.Defects.Select(d => d.Id));
                Assert.Equal(195, loaded.Defects[0].Zones[2].PhaseRange.From);
                // Rules[1] is the zone-2 rule, rendered with its zone label, kind, relation and
                // constant.
                Assert.Equal("ЗД2.PowerShare > 30", loaded.Defects[0].RuleGroups[0].Rules[1].ToString());
                var device = new PdChannelCollection<IComplexPulse>();
                Channel(device, 0, CoronaPulses(new Random(6)));
                // The loaded settings still recognise corona as defect 2.
                Assert.Equal(2, Found(new PdExpert.PdExpert().Analize(device, loaded), 0).Defect.Id);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
