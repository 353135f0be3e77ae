using System;
using System.Collections.Generic;
using System.Linq;
using JalvaRel.CommonInterfaces;

namespace JalvaRel.CommonObjects
{
    /// <summary>
    /// A measuring device placed on a site object; holds its signal groups.
    /// </summary>
    public class Device : BriefDeviceDescription, IDeviceIdentifier
    {
        private DbItemCollection<DeviceGroup> _children = new DbItemCollection<DeviceGroup>(false);

        public Device(GeoObject owner)
        {
            Owner = owner;
        }

        /// <summary>
        /// The site object the device is placed on.
        /// </summary>
        public GeoObject Owner { get; set; }

        /// <summary>
        /// Signal groups of the device, filled by the data source.
        /// </summary>
        public DbItemCollection<DeviceGroup> Children
        {
            get { return _children; }
            set { _children = value ?? new DbItemCollection<DeviceGroup>(false); }
        }

        public long DeviceUniqueNumber { get; set; }

        /// <summary>
        /// Type of the hardware, e.g. "CDM-6/15/30/45".
        /// </summary>
        public string DeviceType { get; set; }

        /// <summary>
        /// A copy shown under another object (see <see cref="GeoObject.VirtualDevices"/>).
        /// </summary>
        public bool IsVirtual { get; set; }

        /// <summary>
        /// A device of a virtual type (no hardware behind it, its values are computed), set by the data source.
        /// </summary>
        public bool IsTypeVirtual { get; set; }

        /// <summary>
        /// Connection attributes of the device, filled by the data source.
        /// </summary>
        public DbItemCollection<DeviceAttribute> Attributes { get; set; } = new DbItemCollection<DeviceAttribute>(true);

        /// <summary>
        /// Modbus slave address of the device (dat_device.addr), set by the data source.
        /// </summary>
        public int DeviceModebusAddress { get; set; }

        /// <summary>
        /// The names of the site objects from the root down and the device's, joined by "/".
        /// </summary>
        public string FullName => Owner == null ? Name ?? string.Empty : $"{Owner.GetPath()}/{Name}";

        public bool HasTrendGroups => Children.SelectMany(g => g.GetAllSignals()).Any(s => s.HasTrendGroups);

        public bool IsSetpointsLoaded { get; private set; }

        /// <summary>
        /// Reads the setpoints of the device and hands each signal those bound to it.
        /// </summary>
        public void LoadSetpoints()
        {
            var setpoints = DataSourceAdapter.Current.GetSetpoints(this).ToLookup(s => s.SignalId);
            foreach (var signal in Children.SelectMany(g => g.GetAllSignals()).Where(s => setpoints.Contains(s.Id)))
            {
                signal.Setpoints = setpoints[signal.Id];
            }
            IsSetpointsLoaded = true;
        }

        /// <summary>
        /// A copy placed under another object; it shares the groups and signals of this device.
        /// </summary>
        public Device Clone(GeoObject owner)
        {
            var device = (Device)MemberwiseClone();
            device.Owner = owner;
            return device;
        }

        public override IEnumerable<ExtendedValue> GetValues()
        {
            return DataSourceAdapter.Current.GetValues(Id, QueryOption.ByDevice);
        }
    }
}
