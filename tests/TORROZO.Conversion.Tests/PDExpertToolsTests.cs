/*
 * Checks how PDExpertTools turns an expert result into per-channel PD type probabilities. One
 * domain on channel 2 carries rule results that mix found and not-found defects, tagged, untagged
 * and unclassified, so that each rule of the summary below is exercised once.
 */
using System.Linq;
using JalvaRel.Data;
using JalvaRel.PdExpert;
using Xunit;

namespace TORROZO.Conversion.Tests
{
    public class PDExpertToolsTests
    {
        /// <summary>
        /// Builds a rule result whose calculated defect carries the given id and tags, with its
        /// found flag and reliability set.
        /// </summary>
        static DefectDiagnosticResult.RuleDefectResult Found(int id, double reliability, bool isDefect, params string[] tags)
        {
            var defect = new PdDefect { Id = id, Tags = tags.ToList() };
            return new DefectDiagnosticResult.RuleDefectResult(new PdDefectPair { Calculation = defect }, null)
            {
                IsDefect = isDefect,
                DefectReliability = reliability
            };
        }

        /// <summary>A data file's PD type probabilities: a found defect counts for the type its tag names (else
        /// unknown) with the largest reliability of the type, rounded; defects not found and the expert's
        /// unclassified item do not count.</summary>
        [Fact]
        public void FoundDefectsGiveTheTypesProbabilities()
        {
            var device = new PdChannelCollection<IComplexPulse>();
            var channel = new PdChannel<IComplexPulse>(2, device) { IsEnabled = true };
            var domain = new PDDomain(2, channel, Enumerable.Empty<IComplexPulse>());
            var description = new DefectDiagnosticResult(domain);
            description.Items.Add(Found(1, 40.4, true, "NOREPORT", "Corona"));
            // Tags "Corona" and "corona" both count for corona, and the NOREPORT tag is ignored;
            // the larger reliability, 72.6, rounds to 73.
            description.Items.Add(Found(2, 72.6, true, "corona"));
            description.Items.Add(Found(3, 90, false, "surface"));
            description.Items.Add(Found(4, 15, true));
            // This id is the expert's unclassified item, so it is left out despite its reliability
            // of 99.
            description.Items.Add(Found(int.MaxValue, 99, true));
            domain.DefectDescription.Add(description);
            var result = new PdExpertResult(new PdExpertSettings());
            result.AddDomain(2, domain);

            var possibility = PDExpertTools.GetPossibility(result).Single();

            Assert.Equal(2, possibility.Channel);
            Assert.Equal(2, possibility.Value.Count);
            Assert.Equal(73, possibility.Value[PDType.corona]);
            Assert.Equal(15, possibility.Value[PDType.unknown]);
        }
    }
}
