/*
 * Builds one envelope for each enabled, allowed channel of every device's current and previous
 * data, reading previous data that equals the current only once. It runs the envelope model on
 * them, strongest peak first, with a 9-bin window and no noise marking. It then counts the pattern
 * matches between different sensors.
 */
using System.Collections.Generic;
using System.Linq;
using JalvaRel.Data;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// Compares the patterns of the allowed channels of several devices (current and, when it is other
    /// data, previous), strongest envelopes first.
    /// </summary>
    public class EnvelModelSimilarPatternSorted
    {
        private readonly List<EnvelModelDevice> _devices;

        public EnvelModelSimilarPatternSorted(IEnumerable<EnvelModelDevice> devices)
        {
            _devices = devices.ToList();
        }

        public EnvelModelSimilarResult Process()
        {
            var sensors = new Dictionary<Envel, (long device, int channel)>();
            var envels = new List<Envel>();
            foreach (var device in _devices)
                foreach (var data in new[] { device.CurrentData, device.PreviousData }.Where(d => d != null).Distinct())
                    foreach (var channel in data.Where(c => c.IsEnabled && device.AllowedChannels.Contains(c.Number)))
                    {
                        var source = EnvelTools.GetEnvel(channel);
                        // Channel here is only the list position; the sensors map keeps the real
                        // device and channel.
                        var envel = new Envel(envels.Count, source.Data);
                        envels.Add(envel);
                        sensors.Add(envel, (device.UniqueId, channel.Number));
                    }
            var sorted = envels.OrderByDescending(e => e.Data.Max()).ToArray();
            var result = new EnvelModel().ProcessEnvel(EnvelFormula.GetDefaultFormula(sorted), sorted, 9, false);
            // A sensor is a device id plus a channel, so its current and previous envelopes
            // matching each other are not counted.
            var matched = result.Comparsion.Where(c => c.SimilarA.Count > 0 && sensors[c.A] != sensors[c.B]).ToList();
            // Each sensor found in any kept comparison counts once, however many matches it has.
            var count = matched.SelectMany(c => new[] { sensors[c.A], sensors[c.B] }).Distinct().Count();
            return new EnvelModelSimilarResult(result, matched.Sum(c => c.SimilarA.Count), count);
        }
    }
}
