using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// The classified PD domains of a device by channel. AddDomain may be called from several
    /// threads.
    /// </summary>
    public class PdExpertResult
    {
        private readonly object _lock = new object();

        public PdExpertResult(PdExpertSettings settings)
        {
            Settings = settings;
        }

        public PdExpertSettings Settings { get; }
        public SortedDictionary<int, List<PDDomain>> Groups { get; } = new SortedDictionary<int, List<PDDomain>>();

        public void AddDomain(int channel, PDDomain domain)
        {
            lock (_lock)
            {
                if (!Groups.TryGetValue(channel, out var list))
                    Groups.Add(channel, list = new List<PDDomain>());
                list.Add(domain);
            }
        }

        public IEnumerable<PdDefect> Defects => Groups.Values.SelectMany(d => d)
            .SelectMany(d => d.DefectDescription).SelectMany(d => d.Items).Select(i => i.Defect);

        /// <summary>
        /// One description per rule result of every domain, with its power as a share of its channel's
        /// power. onlyDefects leaves out the results that did not pass.
        /// </summary>
        public IEnumerable<ResultDescription> GetResultDescription(bool onlyDefects)
        {
            var result = new List<ResultDescription>();
            foreach (var channel in Groups)
            {
                var channelPower = channel.Value.Sum(d => d.GetPoints().Sum(p => p.energy));
                foreach (var domain in channel.Value)
                    foreach (var item in domain.DefectDescription.SelectMany(d => d.Items))
                        if (item.Defect != null && (!onlyDefects || item.IsDefect))
                            result.Add(new ResultDescription(this, channel.Key, domain, item, channelPower));
            }
            return result;
        }
    }
}
