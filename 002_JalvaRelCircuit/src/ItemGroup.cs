using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace JalvaRel.Circuit
{
    /// <summary>
    /// A named part of a schematic; elements name it in <see cref="BaseCItemSettings.GroupId"/>.
    /// Groups sort by Order.
    /// </summary>
    public class ItemGroup : INotifyPropertyChanged, IComparable<ItemGroup>
    {
        private string _name;
        private string _desc;
        private int _order = -1;
        private object _tag;

        public Guid Id { get; set; } = Guid.NewGuid();

        public string Name
        {
            get => _name;
            set { _name = value; OnPropertyChanged(nameof(Name)); }
        }

        public string Desc
        {
            get => _desc;
            set { _desc = value; OnPropertyChanged(nameof(Desc)); }
        }

        /// <summary>
        /// Place in the group list; negative while none was given.
        /// </summary>
        public int Order
        {
            get => _order;
            set { _order = value; OnPropertyChanged(nameof(Order)); }
        }

        /// <summary>
        /// Free slot for the editor (the group's attached file).
        /// </summary>
        [XmlIgnore]
        public object Tag
        {
            get => _tag;
            set { _tag = value; OnPropertyChanged(nameof(Tag)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public ItemGroup Clone()
        {
            return new ItemGroup { Id = Id, Name = Name, Desc = Desc, Order = Order, Tag = Tag };
        }

        public int CompareTo(ItemGroup other)
        {
            return Order.CompareTo(other.Order);
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
