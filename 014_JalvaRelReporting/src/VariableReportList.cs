/*
 * Gathers the results for one object: named variables, a severity, the report elements produced,
 * and values queued for writing by address. Enumerating the list walks the variables in insertion
 * order.
 */
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Reporting
{
    public class VariableReportList : IEnumerable<IVariable>
    {
        Severity _severity;
        readonly List<ValueToWrite> _valuesToInsert = new List<ValueToWrite>();
        readonly List<IVariable> _variables = new List<IVariable>();
        readonly ReportElementCollection _reportElements = new ReportElementCollection();
        public VariableReportList(uint objectId)
        {
            ObjectId = objectId;
        }
        public uint ObjectId { get; private set; }
        public Severity Severity { get => _severity; set => _severity = value; }

        public void AddValueToInsert(ushort address, double value, int state, System.DateTime time)
        {
            // Only the first value for an address is kept. If address 5 is added twice, the second
            // call is ignored and the earlier value stays.
            if (_valuesToInsert.Any(v => v.Address == address) == false)
            {
                _valuesToInsert.Add(new ValueToWrite(address, value, state, time));
            }
        }

        public IEnumerable<ValueToWrite> ValuesToInsert => _valuesToInsert;
        public List<IVariable> Variables => _variables;
        /// <summary>
        /// Returns the first variable whose name matches exactly, or null when none does. The
        /// string indexer returns the same result.
        /// </summary>
        public IVariable GetVariable(string name) => _variables.FirstOrDefault(v => v.Variable == name);
        public IVariable this[string name] => GetVariable(name);
        public ReportElementCollection ReportElements => _reportElements;

        public IEnumerator<IVariable> GetEnumerator() => _variables.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _variables.GetEnumerator();
    }
}
