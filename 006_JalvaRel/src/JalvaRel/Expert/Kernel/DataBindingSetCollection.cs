using System.Collections.ObjectModel;

namespace Jalvarel.Expert.Kernel
{
    public sealed class DataBindingSetCollection
    {
        public ObservableCollection<DataBindingSet> Items { get; set; } = new ObservableCollection<DataBindingSet>();
    }
}
