using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.CommonObjects
{
    /// <summary>
    /// A group of signals of a device; groups may nest.
    /// </summary>
    public class DeviceGroup : BaseDbObject
    {
        private DbItemCollection<Signal> _children = new DbItemCollection<Signal>(false);
        private DbItemCollection<DeviceGroup> _groups = new DbItemCollection<DeviceGroup>(false);

        public DeviceGroup(Device owner, DeviceGroup parent)
        {
            Owner = owner;
            Parent = parent;
        }

        public Device Owner { get; set; }

        /// <summary>
        /// The enclosing group, or null for a top group of the device.
        /// </summary>
        public DeviceGroup Parent { get; set; }

        /// <summary>
        /// Channel of the device the group describes, or null for device-wide signals.
        /// </summary>
        public int? Channel { get; set; }

        /// <summary>
        /// Signals directly in this group.
        /// </summary>
        public DbItemCollection<Signal> Children
        {
            get { return _children; }
            set { _children = value ?? new DbItemCollection<Signal>(false); }
        }

        /// <summary>
        /// Groups nested in this group.
        /// </summary>
        public DbItemCollection<DeviceGroup> Groups
        {
            get { return _groups; }
            set { _groups = value ?? new DbItemCollection<DeviceGroup>(false); }
        }

        /// <summary>
        /// Signals of this group and of all nested groups.
        /// </summary>
        public IEnumerable<Signal> GetAllSignals()
        {
            return Children.Concat(Groups.SelectMany(g => g.GetAllSignals()));
        }

        /// <summary>
        /// Names from the top group down to this one.
        /// </summary>
        public IEnumerable<string> GetFullName()
        {
            var names = Parent != null ? Parent.GetFullName() : Enumerable.Empty<string>();
            return names.Concat(new[] { Name });
        }

        public override IEnumerable<ExtendedValue> GetValues()
        {
            return DataSourceAdapter.Current.GetValues(Id, QueryOption.ByGroup);
        }
    }
}
