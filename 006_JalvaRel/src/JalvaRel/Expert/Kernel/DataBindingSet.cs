using System.Collections.ObjectModel;

namespace Jalvarel.Expert.Kernel
{
    /// <summary>
    /// Bindings of one kind under one key (Value): a signal key, a subsystem key or a shared subsystem.
    /// </summary>
    public sealed class DataBindingSet
    {
        public DataBindingType Type { get; set; }

        public string Value { get; set; }

        public ObservableCollection<DataBinding> Items { get; set; } = new ObservableCollection<DataBinding>();
    }
}
