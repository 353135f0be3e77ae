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
        public SortedDictionary<int, List<PDDomain>> Domains { get; } = new SortedDictionary<int, List<PDDomain>>();

        public void AddDomain(int channel, PDDomain domain)
        {
            lock (_lock)
            {
                if (!Domains.TryGetValue(channel, out var list))
                    Domains.Add(channel, list = new List<PDDomain>());
                list.Add(domain);
            }
        }

        public IEnumerable<PdDefect> Defects => Domains.Values.SelectMany(d => d)
            .SelectMany(d => d.DefectDescription).SelectMany(d => d.Items).Select(i => i.Defect);
    }
}
