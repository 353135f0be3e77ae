/*
 * Runs one PdExpert, set once to matrix or pulse mode, over a sequence of measurements and merges
 * each outcome into a PdExpertSetResult. ProcessSet loads each item through its Selector, raises
 * Progress and passes every item that has a device to Add, which extends the time range, the
 * trends and one PdSetMatch per channel and defect. After the loop the matches get their
 * percentages and the trends are sorted.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// Runs the PD expert with one set of rules over a set of measurements, loading each only when it comes (newest
    /// first), and gathers what it found (PdExpertSetResult). Abort stops it between measurements.
    /// </summary>
    public class SetPdProcessor
    {
        private readonly PdExpertSettings _settings;
        /// <summary>
        /// Volatile so an Abort call from another thread is seen by the running loop.
        /// </summary>
        private volatile bool _aborted;

        public SetPdProcessor(PdExpertSettings settings)
        {
            _settings = settings;
        }

        public event EventHandler<SetProgressEventArgs> Progress;

        public void Abort()
        {
            _aborted = true;
        }

        /// <summary>
        /// The result of the set; null when aborted. count is how many items to expect (for the progress), useMatrix
        /// analyses the devices' matrices instead of their pulses. LastParameters come from the first item whose
        /// thresholds can be read.
        /// </summary>
        public PdExpertSetResult ProcessSet(IEnumerable<AsyncProcessorData> data, int count, bool useMatrix)
        {
            // Reset so a processor stopped earlier can run again.
            _aborted = false;
            var result = new PdExpertSetResult();
            var expert = new PdExpert { Mode = useMatrix ? ProcessingMode.Matrix : ProcessingMode.Regular };
            var done = 0;
            foreach (var item in data)
            {
                // Checked before each load; the work already done is dropped and null is returned.
                if (_aborted)
                    return null;
                var loaded = item.Selector?.Invoke(item.Args);
                // Every item counts, loaded or not: with count 4 the third item gives 75; extra
                // items stay at 100, and a count of 0 gives 100.
                Progress?.Invoke(this, new SetProgressEventArgs(count > 0 ? Math.Min(100, ++done * 100.0 / count) : 100));
                if (loaded?.Device == null)
                    continue;
                if (result.LastParameters == null && item.ChannelParameterSelector != null)
                    result.LastParameters = item.ChannelParameterSelector(loaded.RawData);
                Add(result, loaded, expert.Analize(loaded.Device, _settings).GetResultDescription(true));
            }
            foreach (var match in result.Matches)
            {
                // Matches are only created in Add, which also raises ProcessedMeasures, so the
                // divisor is not zero; a defect found on its channel in 3 of 12 measurements gets
                // 25.
                match.Percent = match.Count * 100.0 / result.ProcessedMeasures;
                match.Complete();
            }
            // Points are added in the order the data comes, so each trend is sorted by ascending
            // time.
            foreach (var trend in new[] { result.Temperature, result.Humidity }.Concat(result.TotalPdi.Values))
                trend.Items.Sort((a, b) => a.Time.CompareTo(b.Time));
            return result;
        }

        private static void Add(PdExpertSetResult result, SetPdProcessorData data, IEnumerable<ResultDescription> found)
        {
            result.ProcessedMeasures++;
            if (data.Time < result.From)
                result.From = data.Time;
            if (data.Time > result.To)
                result.To = data.Time;
            if (!double.IsNaN(data.Temperature))
                result.Temperature.Items.Add(new ParameterTrendItem(data.Time, data.Temperature));
            if (!double.IsNaN(data.Humidity))
                result.Humidity.Items.Add(new ParameterTrendItem(data.Time, data.Humidity));
            foreach (var pdi in data.Pdi)
            {
                if (!result.TotalPdi.TryGetValue(pdi.Key, out var trend))
                    result.TotalPdi.Add(pdi.Key, trend = new ParameterTrend());
                trend.Items.Add(new ParameterTrendItem(data.Time, pdi.Value));
            }
            // Several domains with the same defect on one channel form one group, so Count grows
            // once per measurement and their Pdi values sum into one trend point.
            foreach (var defect in found.GroupBy(d => new { d.Channel, d.Defect.Id }))
            {
                var first = defect.First();
                var match = result.Matches.FirstOrDefault(m => m.Channel == first.Channel && m.Defect.Id == first.Defect.Id);
                if (match == null)
                    result.Matches.Add(match = new PdSetMatch(first.Channel, first.Defect));
                match.Count++;
                match.PdiTrend.Items.Add(new ParameterTrendItem(data.Time, defect.Sum(d => d.Pdi)));
                // Only a newer measurement replaces the last domain, whatever the data's order;
                // within it the domain with the highest Pdi is kept.
                if (data.Time > match.LastPdDataTime)
                {
                    var strongest = defect.OrderByDescending(d => d.Pdi).First();
                    match.LastPdDataTime = data.Time;
                    match.LastDomain = strongest.Domain;
                    match.LastPdData = strongest.Domain.Owner;
                    match.IsHf = strongest.Domain.Owner?.IsHF ?? false;
                }
            }
        }
    }
}
