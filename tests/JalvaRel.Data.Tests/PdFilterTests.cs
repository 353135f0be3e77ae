/*
 * Tests the PD filters of PdFilterCollection on small devices from PdTestData. The time-of-arrival
 * and amplitude filters mark pulses Disabled, ResetFilters restores the states pulses had before
 * filtering, and SaveFilterPackage saves and restores filter settings by title. Filter states are
 * written on the pulses themselves, so each test builds its own device.
 */
using System.Linq;
using JalvaRel.Data.PdFilter;
using Xunit;

namespace JalvaRel.Data.Tests
{
    public class PdFilterTests
    {
        /// <summary>
        /// Picks a filter by title, gives it default relations for the channel count, and switches
        /// it on. Single throws if the title is absent or appears twice.
        /// </summary>
        static IPDFilter Filter(string title, int channels)
        {
            var filter = PdFilterCollection.GetItems().Single(f => f.Title == title);
            filter.Relations = FilterChannelRelationCollection.Default(channels);
            filter.IsChecked = true;
            return filter;
        }

        [Fact]
        public void TimeOfArrivalFilterDropsPulsesAnotherSensorSawFirst()
        {
            // Channel 0's first pulse reached channel 1 0.2 us earlier; its second has no partner within 1 us.
            var device = PdTestData.Device(
                new[] { (10.0, 5.0, 1.0), (20.0, 5.0, 2.0) },
                new[] { (10.0, 9.0, 1.0 - 2e-4), (30.0, 9.0, 3.0) });

            ComplexPulseTools.UnBlockAllFilters(device);
            Filter(PdFilterCollection.TimeOfArrival, 2).Filter(device);

            // Times are in ms. Channel 1's pulse at 1.0 - 2e-4 ms came 0.2 us earlier, so channel
            // 0's first pulse is Disabled. Its second pulse at 2.0 ms is 1 ms from channel 1's at
            // 3.0 ms and stays valid.
            Assert.Equal(new[] { FilterState.Disabled, FilterState.IS_VALID }, device.First().Select(p => p.FilterState).ToArray());
            // The earlier arrivals on channel 1 are not disabled.
            Assert.All(device.Last(), p => Assert.Equal(FilterState.IS_VALID, p.FilterState));
        }

        [Fact]
        public void AmplitudeFilterKeepsTheLargerPulseAndUnrelatedChannels()
        {
            // The pulses are 1e-4 ms (0.1 us) apart. Channel 0 is Disabled even though 5 > -9, so
            // the comparison uses magnitudes: 9 beats 5.
            var device = PdTestData.Device(new[] { (10.0, 5.0, 1.0) }, new[] { (10.0, -9.0, 1.0 + 1e-4) });
            var filter = Filter(PdFilterCollection.Amplitude, 2);
            // Channel 1 is not checked against channel 0: its pulse stays even though channel 0 saw it too.
            filter.Relations.Items[1].Relations[0].IsChecked = false;

            filter.Filter(device);

            Assert.Equal(FilterState.Disabled, device.First().Single().FilterState);
            Assert.Equal(FilterState.IS_VALID, device.Last().Single().FilterState);
        }

        [Fact]
        public void ResetGivesBackTheDeviceStates()
        {
            var device = PdTestData.Device(new[] { (10.0, 5.0, 1.0) }, new[] { (10.0, 9.0, 1.0) });
            // Side is set before UnBlockAllFilters. Filtering turns it to IS_VALID, and
            // ResetFilters brings Side back, so the unblock step keeps the state to return to.
            device.First().Single().FilterState = FilterState.Side;

            ComplexPulseTools.UnBlockAllFilters(device);
            Filter(PdFilterCollection.TimeOfArrival, 2).Filter(device);
            Assert.Equal(FilterState.IS_VALID, device.First().Single().FilterState);
            // A state changed by hand after filtering also goes back to the kept IS_VALID on
            // reset.
            device.Last().Single().FilterState = FilterState.Disabled;
            ComplexPulseTools.ResetFilters(device);

            Assert.Equal(FilterState.Side, device.First().Single().FilterState);
            Assert.Equal(FilterState.IS_VALID, device.Last().Single().FilterState);
        }

        [Fact]
        public void SavedSettingsComeBackByTitleAndBadTextGivesDefaults()
        {
            var filters = PdFilterCollection.GetItems().ToArray();
            // Null settings text gives default relations for 3 channels.
            SaveFilterPackage.InitFilters(filters, null, 3);
            filters[1].IsChecked = true;
            filters[1].Relations.Items[2].Relations[0].IsChecked = false;
            var saved = SaveFilterPackage.GetSaveString(filters);

            // The reversed order shows that restoring matches filters by title, not by position.
            var restored = PdFilterCollection.GetItems().Reverse().ToArray();
            SaveFilterPackage.InitFilters(restored, saved, 3);
            var same = restored.Single(f => f.Title == filters[1].Title);
            Assert.True(same.IsChecked);
            Assert.False(same.Relations.Items[2].Relations[0].IsChecked);
            // RelatedTo(2) lists the channels channel 2 is checked against. Channel 0 was
            // unchecked, which leaves 1.
            Assert.Equal(new[] { 1 }, same.Relations.RelatedTo(2));
            Assert.False(restored.Single(f => f.Title == filters[0].Title).IsChecked);

            // Text that cannot be read falls back to defaults: every filter off, and for 2
            // channels, channel 0 related to channel 1.
            SaveFilterPackage.InitFilters(restored, "<not settings", 2);
            Assert.All(restored, f => Assert.False(f.IsChecked));
            Assert.Equal(new[] { 1 }, restored[0].Relations.RelatedTo(0));
        }
    }
}
