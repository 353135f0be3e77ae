/*
 * Holds one measurement's data blocks, tags, time and device type, plus constants for file
 * extensions and reserved block types. Blocks keep raw or compressed bytes together with a flag
 * saying which. Repack compresses eligible blocks in parallel, and GetData decompresses them on
 * read. File names are derived from the measurement time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using RENVITOR.Data.Utils;

namespace JalvaRel.Data.CommonDataModel {
    /// <summary>
    /// Content of one measurement (blocks, tags, time, device type) serialized as XML. Privilix Portable keeps the
    /// parent device and folder (not serialized, set when loading) in its DataModel.DeviceMeasurement, which
    /// derives from this class.
    /// </summary>
    public class DeviceMeasurement : INotifyPropertyChanged {
        public const string DEFAULT_EXTENSION = "ms";
        public const string PACK_EXTENSION = "mpack";
        public const string RUNTIME_EXTENSION = "msrt";
        public const string TEST_EXTENSION = "msot";
        public const int USER_PD_INFO_BLOCK = 32000;
        public const int BASE_RFM_BLOCK = 32001;

        /// <summary>
        /// One typed chunk of bytes; when IsArchived is set, Data holds the compressed form.
        /// </summary>
        public sealed class Block : IDataBlock {
            public int Type { get; set; }
            public byte[] Data { get; set; }
            public bool IsArchived { get; set; }

            public static byte[] Compress(byte[] data) {
                return Ionic.Zlib.ZlibStream.CompressBuffer(data);
            }

            public byte[] TryGetData() {
                try {
                    return GetData();
                }
                catch {
                    // Any failure while decompressing yields null instead of throwing.
                    return null;
                }
            }

            public byte[] GetData() {
                if(IsArchived) {
                    return CompressionUtils.DecompressDeflateStream(Data);
                }
                return Data;
            }
        }

        private List<Block> _blocks = new List<Block>();
        /// <summary>
        /// Defaults to the local time at creation.
        /// </summary>
        private DateTime _time = DateTime.Now;

        public List<MSTag> Tags { get; set; } = new List<MSTag>();

        public DeviceMeasurement() {
        }

        public bool Repack() {
            var rapacked = false;
            // Only blocks with Type below 0xffff are considered, and the reserved 32000 and 32001
            // types fall in that range. A block whose processing throws is left unchanged.
            Parallel.ForEach(_blocks.Where(b => b.Type < 0xffff), delegate (Block b) {
                try {
                    var data = b.GetData();
                    // Blocks under 1024 bytes stay as they are; already archived blocks are
                    // decompressed first and then compressed again.
                    if(data.Length < 1024) {
                        return;
                    }
                    b.Data = Block.Compress(data);
                    b.IsArchived = true;
                    // Several threads may set this flag, but they only ever write true.
                    rapacked = true;
                }
                catch {
                    // NOP
                }
            });
            return rapacked;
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

        private static readonly TimeSpan CACHELIFESPAN = TimeSpan.FromMinutes(5);

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string GetFileName() {
            // A Time of 637000000000000000 ticks gives "637000000000000000.ms".
            return string.Format("{0}.{1}", Time.Ticks, DEFAULT_EXTENSION);
        }
    }
}
