using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// One alternative set of rules of a defect: the defect is found when any of its groups passes. An
    /// empty group does not pass.
    /// </summary>
    public class RuleGroup : INotifyPropertyChanged
    {
        private string _header;

        public ObservableCollection<Rule> Rules { get; set; } = new ObservableCollection<Rule>();

        public RuleGroupRelation Relation { get; set; }

        /// <summary>
        /// The text shown for the group; RefreshHeader brings it up to date.
        /// </summary>
        [XmlIgnore]
        public string Header
        {
            get => _header ?? ToString();
            private set
            {
                _header = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Header)));
            }
        }

        public void RefreshHeader()
        {
            Header = ToString();
        }

        /// <summary>
        /// Checks every rule, adding each to passed or missed.
        /// </summary>
        public bool Check(ZoneParameters[] items, ICollection<Rule> passed, ICollection<Rule> missed)
        {
            var results = Rules.Select(r => (rule: r, ok: r.Check(items))).ToList();
            foreach (var r in results)
                (r.ok ? passed : missed).Add(r.rule);
            if (results.Count == 0)
                return false;
            return Relation == RuleGroupRelation.And ? results.All(r => r.ok) : results.Any(r => r.ok);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public override string ToString() => $"{Relation} ({Rules.Count})";
    }
}
