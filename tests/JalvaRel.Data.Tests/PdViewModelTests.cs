/*
 * Tests PD view-model helpers. A scale setting's noise filter compares pulse amplitudes after
 * scaling them to the shown unit, the settings collection round-trips through its XML text, and
 * appending a neighbour device gives its channels new numbers.
 */
using System.Linq;
using JalvaRel.Data.ViewModels;
using Xunit;

namespace JalvaRel.Data.Tests
{
    public class PdViewModelTests
    {
        [Fact]
        public void NoiseFilterComparesAmplitudesInTheShownUnit()
        {
            var device = PdTestData.Device(new[] { (10.0, 0.004, 1.0), (20.0, -0.002, 2.0), (30.0, 0.0005, 3.0) });
            // Null XML gives a default collection, from which Select yields one setting for this
            // device.
            var collection = ScaleSettingsCollectionViewModel.FromXmlString(null);
            var settings = collection.Select(device).Single();
            settings.NoiseFilter = true;
            settings.NoiseLevel = 1.5;

            // Volts shown as mV (factor 1000): 4 and -2 mV pass a 1.5 mV noise level, 0.5 mV does not.
            Assert.Equal(new[] { 10.0, 20.0 }, settings.FilterPulses(device.First(), 1000).Select(p => p.Phase));

            // Reading back ToXmlString keeps the noise level, looked up by the channel's
            // MeasurementType.
            var read = ScaleSettingsCollectionViewModel.FromXmlString(collection.ToXmlString());
            Assert.Equal(1.5, read.GetScaleSettings(device.First().MeasurementType).NoiseLevel);
        }

        [Fact]
        public void AppendedDeviceGetsTheNextChannelNumbers()
        {
            var own = PdTestData.Device(new[] { (1.0, 1.0, 1.0) }, new[] { (2.0, 1.0, 1.0) });
            var neighbour = PdTestData.Device(new[] { (3.0, 1.0, 1.0) }, new[] { (4.0, 1.0, 1.0), (5.0, 1.0, 2.0) });

            // Append returns a map from the neighbour's channel numbers to their new numbers. own
            // already has channels 0 and 1, so the neighbour's 0 and 1 become 2 and 3.
            var map = own.Append(neighbour);

            Assert.Equal(new[] { (0, 2), (1, 3) }, map.Select(p => (p.Key, p.Value)));
            Assert.Equal(new[] { 0, 1, 2, 3 }, own.Select(c => c.Number));
            // The last channel is the neighbour's channel 1, carrying both its pulses.
            Assert.Equal(new[] { 4.0, 5.0 }, own.Last().Select(p => p.Phase));
        }
    }
}
