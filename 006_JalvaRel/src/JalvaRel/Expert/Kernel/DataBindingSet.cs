using System.Collections.ObjectModel;
using System.Linq;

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

        /// <summary>
        /// A device-type binding naming deviceType: the kernel runs its subsystem for that device type.
        /// </summary>
        public bool IsSelectableForDevice(string deviceType)
        {
            return Type == DataBindingType.Device && Items.Any(i => i.DeviceType == deviceType);
        }
    }
}
