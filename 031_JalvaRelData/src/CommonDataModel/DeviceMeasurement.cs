using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using JalvaRel.Data;
using JalvaRel.Data.CommonDataModel;
using JalvaRel.Data.SmartDataModel;
using JalvaRel.Server;
using JalvaRel.Server.Classification;
using JalvaRel.Server.DataAccess;
using JalvaRel.Server.Diagnostic;
using JalvaRel.Tools;
using netExtensionLib.Collections;
using netExtensionLib.IO;
using netExtensionLib.Xml;

namespace Privilix.Portable.DataModel {
    /// <summary>
    /// Content of one measurement (blocks, tags, time, device type) serialized as XML. Parent
    /// device and folder are not serialized and are set when loading.
    /// </summary>
    public sealed class DeviceMeasurement : INotifyPropertyChanged {
        public const string DEFAULT_EXTENSION = "ms";
        public const string PACK_EXTENSION = "mpack";
        public const string RUNTIME_EXTENSION = "msrt";
        public const string TEST_EXTENSION = "msot";
        public const int USER_PD_INFO_BLOCK = 32000;
        public const int BASE_RFM_BLOCK = 32001;

        public sealed class Block : IDataBlock {
            public int Type { get; set; }
            public byte[] Data { get; set; }
            public bool IsArchived { get; set; }

            /// <summary>
            /// Used by Repack, which stores the result with IsArchived set.
            /// </summary>
            public static byte[] Compress(byte[] data) {
                return Ionic.Zlib.ZlibStream.CompressBuffer(data);
            }

            /// <summary>
            /// Returns null instead of throwing when the block cannot be read.
            /// </summary>
            public byte[] TryGetData() {
                try {
                    return GetData();
                }
                catch {
                    return null;
                }
            }

            /// <summary>
            /// An archived block is decompressed on every call, and the stored Data stays
            /// compressed.
            /// </summary>
            public byte[] GetData() {
                if(IsArchived) {
                    return CompressionUtils.DecompressDeflateStream(Data);
                }
                return Data;
            }
        }

        private PortableDevice _parentDevice;
        private List<Block> _blocks = new List<Block>();
        private DateTime _time = DateTime.Now;

        public List<MSTag> Tags { get; set; } = new List<MSTag>();

        public DeviceMeasurement() {
        }

        /// <summary>
        /// Compresses in parallel every block with Type below 0xffff. Returns true if at least one
        /// block was rewritten. A block that throws is left as it was.
        /// </summary>
        public bool Repack() {
            var rapacked = false;
            Parallel.ForEach(_blocks.Where(b => b.Type < 0xffff), delegate (Block b) {
                try {
                    var data = b.GetData();
                    // Blocks under 1024 bytes are kept as they are.
                    if(data.Length < 1024) {
                        return;
                    }
                    var compressed = Block.Compress(data);
                    b.Data = compressed;
                    b.IsArchived = true;
                    rapacked = true;
                }
                catch {
                    // NOP
                }
            });
            return rapacked;
        }

        public DeviceMeasurement(PortableDevice device, DeviceFolder folder) : this() {
            ParentDevice = device;
            ParentFolder = folder;
        }

        /// <summary>
        /// The content keeps the time of the listed measurement.
        /// </summary>
        public DeviceMeasurement(MeasureInfo parent) : this(parent.Parent.ParentDevice, parent.Parent) {
            this._time = parent.Time;
        }

        public List<Block> Blocks {
            get {
                return _blocks;
            }
            set {
                _blocks = value;
            }
        }

        public DateTime Time {
            get {
                return _time;
            }
            set {
                _time = value;
            }
        }

        public string DeviceType { get; set; }

        [XmlIgnore]
        public PortableDevice ParentDevice {
            get {
                return _parentDevice;
            }
            internal set {
                _parentDevice = value;
                // Setting a parent fills DeviceType from the device only when it is empty, and an
                // existing value is kept.
                CheckParentDevice();
            }
        }

        private void CheckParentDevice() {
            if(_parentDevice == null) {
                return;
            }
            if(string.IsNullOrEmpty(DeviceType)) {
                DeviceType = ParentDevice.DeviceType;
            }
        }

        private static readonly TimeSpan CACHELIFESPAN = TimeSpan.FromMinutes(5);

        [XmlIgnore]
        public DeviceFolder ParentFolder { get; internal set; }
        public event PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged(string propertyName) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The name is the tick count of Time plus ".ms". Example: 638000000000000000 ticks give
        /// "638000000000000000.ms".
        /// </summary>
        public string GetFileName() {
            return string.Format("{0}.{1}", Time.Ticks, DEFAULT_EXTENSION);
        }

        /// <summary>
        /// Holds info.IoLock for the whole read. Call LoadUnlocked only while already holding that
        /// lock.
        /// </summary>
        public static DeviceMeasurement Load(MeasureInfo info) {
            lock(info.IoLock) {
                return LoadUnlocked(info);
            }
        }

        /// <summary>
        /// A runtime measurement has no file and yields content with just its parents and time. A
        /// missing file yields null.
        /// </summary>
        public static DeviceMeasurement LoadUnlocked(MeasureInfo info) {
            if(info.Attribute == MeasureAttribute.Runtime) {
                var content = new DeviceMeasurement(info);
                return content;
            }
            else {
                var fileName = info.FileName;
                var fi = new FileInfo(fileName);
                if(!fi.Exists) {
                    return null;
                }
                var dm = netExtensionLib.Xml.SerializationExtension.FileDeserializeAs<DeviceMeasurement>(fileName);
                if(dm != null) {
                    // Read before ParentDevice is set, because setting it fills DeviceType. A file
                    // saved without a device type is then saved again with the filled value.
                    bool save = string.IsNullOrEmpty(dm.DeviceType);
                    dm.ParentDevice = info.Parent.ParentDevice;
                    dm.ParentFolder = info.Parent;
                    if(save) {
                        // Runs in the background, so the caller gets dm before the save ends.
                        Task.Factory.StartNew(TryResave, dm);
                    }
                }
                return dm;
            }
        }

        /// <summary>
        /// Any exception is ignored, and the caller is never told.
        /// </summary>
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
