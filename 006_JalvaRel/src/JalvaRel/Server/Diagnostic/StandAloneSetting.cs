/*
 * Mutable key/value setting record whose properties wrap private fields without validation, so any
 * value, null strings included, is stored and returned unchanged.
 */
namespace JalvaRel.Server.Diagnostic
{
    public class StandAloneSetting
    {
        private uint _deviceKey;
        private uint _objectId;
        private long _idStandAlone;
        private uint _idExternal;
        private string _key;
        private string _value;
        private int _dataType;

        /// <summary>
        /// Unlike the long DeviceUniqueKey in StandAloneBinding, this key is a uint, so values
        /// outside 0 to 4294967295 cannot be held here.
        /// </summary>
        public uint DeviceKey
        {
            get => _deviceKey;
            set => _deviceKey = value;
        }

        public uint ObjectId
        {
            get => _objectId;
            set => _objectId = value;
        }

        public long IdStandAlone
        {
            get => _idStandAlone;
            set => _idStandAlone = value;
        }

        public uint IdExternal
        {
            get => _idExternal;
            set => _idExternal = value;
        }

        public string Key
        {
            get => _key;
            set => _key = value;
        }

        /// <summary>
        /// The value is kept as text, and nothing in this class uses DataType to interpret it.
        /// </summary>
        public string Value
        {
            get => _value;
            set => _value = value;
        }

        public int DataType
        {
            get => _dataType;
            set => _dataType = value;
        }
    }
}
