/*
 * Extends the shared measurement content with the parent device and folder. These are not
 * serialized and are set when a measurement is loaded. Load takes the measurement's IO lock and
 * hands off to LoadUnlocked, which builds an empty measurement for runtime entries and otherwise
 * deserializes the XML file. Setting the parent device fills a missing DeviceType from that
 * device. Files that lacked a type are saved again on a background task so the stored copy gains
 * it.
 */
using System.IO;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace Privilix.Portable.DataModel {
    /// <summary>
    /// A measurement of a Privilix Portable folder: the content JalvaRel.Data.CommonDataModel.DeviceMeasurement
    /// holds, with the parent device and folder (not serialized, set when loading).
    /// </summary>
    // Its own XML type name (the base holds "DeviceMeasurement"); the file's root element stays DeviceMeasurement.
    [XmlType("PortableDeviceMeasurement"), XmlRoot("DeviceMeasurement")]
    public sealed class DeviceMeasurement : JalvaRel.Data.CommonDataModel.DeviceMeasurement {
        private PortableDevice _parentDevice;

        /// <summary>
        /// Block types the header cache names: Data is the header block (type 0), the only one it keeps.
        /// </summary>
        public static class BlockType {
            public const int Data = 0;
        }

        public DeviceMeasurement() {
        }

        public DeviceMeasurement(PortableDevice device, DeviceFolder folder) : this() {
            ParentDevice = device;
            ParentFolder = folder;
        }

        /// <summary>
        /// Takes the device and folder from the info's parent folder and copies its time; blocks
        /// and tags stay empty.
        /// </summary>
        public DeviceMeasurement(MeasureInfo parent) : this(parent.Parent.ParentDevice, parent.Parent) {
            Time = parent.Time;
        }

        [XmlIgnore]
        public PortableDevice ParentDevice {
            get {
                return _parentDevice;
            }
            internal set {
                _parentDevice = value;
                CheckParentDevice();
            }
        }

        private void CheckParentDevice() {
            if(_parentDevice == null) {
                return;
            }
            // Only an empty type is filled; a type already read from the file is kept.
            if(string.IsNullOrEmpty(DeviceType)) {
                DeviceType = ParentDevice.DeviceType;
            }
        }

        [XmlIgnore]
        public DeviceFolder ParentFolder { get; internal set; }

        public static DeviceMeasurement Load(MeasureInfo info) {
            lock(info.IoLock) {
                return LoadUnlocked(info);
            }
        }

        /// <summary>
        /// Callers must hold info.IoLock themselves, as Load does.
        /// </summary>
        public static DeviceMeasurement LoadUnlocked(MeasureInfo info) {
            if(info.Attribute == MeasureAttribute.Runtime) {
                return new DeviceMeasurement(info);
            }
            else {
                var fileName = info.FileName;
                var fi = new FileInfo(fileName);
                if(!fi.Exists) {
                    // A missing file yields null, not an exception.
                    return null;
                }
                var dm = netExtensionLib.Xml.SerializationExtension.FileDeserializeAs<DeviceMeasurement>(fileName);
                if(dm != null) {
                    // Checked before ParentDevice is set, because setting it fills the type and
                    // would hide that the file lacked one.
                    bool save = string.IsNullOrEmpty(dm.DeviceType);
                    dm.ParentDevice = info.Parent.ParentDevice;
                    dm.ParentFolder = info.Parent;
                    if(save) {
                        // The resave runs without being awaited, and TryResave swallows any
                        // failure, so loading never fails because of it.
                        Task.Factory.StartNew(TryResave, dm);
                    }
                }
                return dm;
            }
        }

        private static void TryResave(object state) {
            try {
                var dm = state as DeviceMeasurement;
                if(dm == null || dm.ParentFolder == null) {
                    return;
                }
                DeviceFolder.SaveMeasurement(dm.ParentFolder, dm, false);
                var device = dm.ParentDevice;
            }
            catch {
            }
        }
    }
}
