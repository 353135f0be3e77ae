using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// A named set of PD expert rules that override the base set's rules of the same id; of several sets the one
    /// with the highest Order wins. Sets sort by Order.
    /// </summary>
    public class PdExpertSettingsOverride : INotifyPropertyChanged, IComparable<PdExpertSettingsOverride>
    {
        private string _name;
        private int _order;

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        public int Order
        {
            get { return _order; }
            set
            {
                _order = value;
                OnPropertyChanged(nameof(Order));
            }
        }

        public List<PdDefect> Defects { get; set; } = new List<PdDefect>();

        public int CompareTo(PdExpertSettingsOverride other)
        {
            return other == null ? 1 : Order.CompareTo(other.Order);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
