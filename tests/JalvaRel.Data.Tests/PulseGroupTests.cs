/*
 * Tests pulse grouping. PulseGroup sums waveforms of different lengths, averages them, and keeps
 * the pulses above an amplitude threshold. FixedPulseGroupDivider sorts waveforms into groups by
 * shape and averages the latest ones.
 */
using System;
using System.Linq;
using Xunit;

namespace JalvaRel.Data.Tests
{
    public class PulseGroupTests
    {
        [Fact]
        public void GroupAveragesItsFormsAndKeepsTheStrongOnes()
        {
            var group = new PulseGroup<int>(10);
            group.Accumulate(new GroupPulse<int>(1, new[] { 1.0, 2.0, 3.0 }));
            group.Accumulate(new GroupPulse<int>(2, new[] { 3.0, 2.0 }));
            group.Accumulate(new GroupPulse<int>(3, new[] { 0.1, 0.1, 0.1 }));

            // Sums are taken index by index, and shorter forms add only where they have values: 1
            // + 3 + 0.1, 2 + 2 + 0.1, 3 + 0.1. Rounding hides floating-point error.
            Assert.Equal(new[] { 4.1, 4.1, 3.1 }, group.Sum.Select(v => Math.Round(v, 6)));
            // The average divides by the pulse count, 3.
            Assert.Equal(4.1 / 3, group.Average[0], 6);
            // Source is the first pulse accumulated.
            Assert.Equal(1, ((GroupPulse<int>)group.Source).Source);

            // With peaks of 3, 3 and 0.1, the 0.2 threshold drops only pulse 3.
            var strong = group.GetPulsesWithHighAmp(p => p.Waveform.Max(), 0.2);
            Assert.Equal(new[] { 1, 2 }, strong.Items.Cast<GroupPulse<int>>().Select(p => p.Source));
            // The new group's average is (1 + 3) / 2, (2 + 2) / 2 and 3 / 2. The last index is
            // also divided by 2, although only pulse 1 has a value there.
            Assert.Equal(new[] { 2.0, 2.0, 1.5 }, strong.Average);
        }

        [Fact]
        public void DividerGroupsFormsByShapeAndAveragesTheLatest()
        {
            var divider = new FixedPulseGroupDivider();
            // ACCCOUNT is static, so it is restored in finally to keep other tests from seeing 2.
            var saved = FixedPulseGroup.ACCCOUNT;
            try
            {
                FixedPulseGroup.ACCCOUNT = 2;
                divider.AddPulse(new[] { 0.0, 1.0, 0.0, -1.0 }, true, 25);
                divider.AddPulse(new[] { 0.0, 3.0, 0.0, -3.0 }, true, 25);
                divider.AddPulse(new[] { 1.0, 0.0, -1.0, 0.0 }, true, 25);
                divider.AddPulse(new float[] { 0, 5, 0, -5 }, true, 25);
            }
            finally
            {
                FixedPulseGroup.ACCCOUNT = saved;
            }

            var groups = divider.Groups.ToArray();
            // The first, second and fourth forms share a shape at different scales and make one
            // group of 3. The third is shifted by one sample and starts its own group.
            Assert.Equal(new[] { 3, 1 }, groups.Select(g => g.Count));
            // With ACCCOUNT at 2, the group's average covers its latest two forms: (3 + 5) / 2 = 4
            // at the peaks.
            Assert.Equal(new[] { 0.0, 4.0, 0.0, -4.0 }, groups[0].Back());
            // Dt keeps the 25 passed to AddPulse.
            Assert.Equal(25, groups[1].Dt);
        }
    }
}
