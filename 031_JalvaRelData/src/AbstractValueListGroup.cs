using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Data
{
    /// <summary>
    /// The curves of one fault-recorder group.
    /// </summary>
    public abstract class AbstractValueListGroup
    {
        public string Name { get; set; }

        public List<AbstractValueList> Children { get; } = new List<AbstractValueList>();

        /// <summary>
        /// The line voltage from phase to the next one (A-B, B-C, C-A): the difference of the two convertible phase
        /// voltage curves, point by point over their common length; empty when either is missing.
        /// </summary>
        public IEnumerable<Tuple<double, double>> GetConvertedVoltage(int phase)
        {
            var from = Children.FirstOrDefault(c => c.GotToConvert && c.Phase == phase);
            var to = Children.FirstOrDefault(c => c.GotToConvert && c.Phase == (phase + 1) % 3);
            if (from == null || to == null)
                return Enumerable.Empty<Tuple<double, double>>();
            return from.Children.Zip(to.Children, (a, b) => Tuple.Create(a.Item1, a.Item2 - b.Item2)).ToList();
        }
    }
}
