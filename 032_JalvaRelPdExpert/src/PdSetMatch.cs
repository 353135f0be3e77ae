using System;
using System.Linq;
using JalvaRel.Data;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// A defect the PD expert found on a channel in a set of measurements: in what share of the set's measurements
    /// (Percent), its power over time (PdiTrend, the Pdi of the expert's results) and the mean of it up to each time
    /// (PDIAvg), how fast the power grew (a year: between the last two measurements and at most; a month: at most),
    /// and where it was found last (the channel's data, the domain and the time).
    /// </summary>
    public class PdSetMatch
    {
        public PdSetMatch(int channel, PdDefect defect)
        {
            Channel = channel;
            Defect = defect;
        }

        public int Channel { get; }

        public PdDefect Defect { get; }

        public double Percent { get; internal set; }

        public bool IsHf { get; internal set; }

        public ParameterTrend PdiTrend { get; } = new ParameterTrend();

        public ParameterTrend PDIAvg { get; } = new ParameterTrend();

        public double LastPdiGrowRateY { get; private set; }

        public double MaxPdiGrowRateY { get; private set; }

        public double MaxPdiGrowRateM { get; private set; }

        public PdChannel<IComplexPulse> LastPdData { get; internal set; }

        public PDDomain LastDomain { get; internal set; }

        public DateTime LastPdDataTime { get; internal set; } = DateTime.MinValue;

        internal int Count { get; set; }

        /// <summary>
        /// Orders the power by time and works out its mean and growth.
        /// </summary>
        internal void Complete()
        {
            var items = PdiTrend.Items.OrderBy(i => i.Time).ToList();
            PdiTrend.Items.Clear();
            PdiTrend.Items.AddRange(items);
            double sum = 0;
            for (int i = 0; i < items.Count; i++)
            {
                sum += items[i].Value;
                PDIAvg.Items.Add(new ParameterTrendItem(items[i].Time, sum / (i + 1)));
                if (i == 0)
                    continue;
                var days = (items[i].Time - items[i - 1].Time).TotalDays;
                if (days <= 0)
                    continue;
                var perYear = (items[i].Value - items[i - 1].Value) / days * 365.25;
                LastPdiGrowRateY = perYear;
                MaxPdiGrowRateY = i == 1 ? perYear : Math.Max(MaxPdiGrowRateY, perYear);
                MaxPdiGrowRateM = MaxPdiGrowRateY / 12;
            }
        }
    }
}
