using System.Collections.ObjectModel;
using System.Linq;

namespace Jalvarel.Expert.Kernel
{
    public sealed class DataBindingSetCollection
    {
        public ObservableCollection<DataBindingSet> Items { get; set; } = new ObservableCollection<DataBindingSet>();

        public bool CanSelectForDevice(string deviceType)
        {
            return Items.Any(i => i.IsSelectableForDevice(deviceType));
        }

        /// <summary>
        /// Whether a subsystem binding (the subsystems the kernel resolves first) names the subsystem key.
        /// </summary>
        public bool DependsOfSubsystem(string key)
        {
            return Items.Any(i => i.Type == DataBindingType.Subsystem && i.Value == key);
        }
    }
}
