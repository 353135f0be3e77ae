/*
 * Wraps a list of report elements, drops nulls on add, and enumerates in insertion order.
 */
using System.Collections;
using System.Collections.Generic;

namespace JalvaRel.Reporting
{
    public class ReportElementCollection : IEnumerable<ReportElement>
    {
        /// <summary>
        /// Returns false and leaves the list unchanged for null. AddRange goes through this method,
        /// so nulls in a range are skipped while the other elements are still added.
        /// </summary>
        public bool Add(ReportElement element)
        {
            if (element != null)
            {
                _source.Add(element);
                return true;
            }
            return false;
        }

        public List<ReportElement> Source => _source;

        readonly List<ReportElement> _source = new List<ReportElement>();
        public void AddRange(IEnumerable<ReportElement> elements)
        {
            foreach (var element in elements)
            {
                Add(element);
            }
        }
        public IEnumerator<ReportElement> GetEnumerator() => _source.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _source.GetEnumerator();
    }
}
