/*
 * Holds the portable devices in an observable collection that starts empty, so bound views see
 * devices being added and removed.
 */
using System.Collections.ObjectModel;
using JalvaRel;
using JalvaRel.Data;
using JalvaRel.Data.CommonDataModel;
using JalvaRel.Server;
using netExtensionLib.Xml;

namespace Privilix.Portable.DataModel {
    public sealed class DeviceList {
        public ObservableCollection<PortableDevice> Items { get; set; } = new ObservableCollection<PortableDevice>();
    }
}
