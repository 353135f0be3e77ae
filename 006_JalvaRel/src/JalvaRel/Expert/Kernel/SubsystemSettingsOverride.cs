/*
 * Pairs the inherited setting items with an object id and a device key; both setters raise
 * PropertyChanged through the inherited protected OnPropertyChanged.
 */
namespace Jalvarel.Expert.Kernel
{
    public class SubsystemSettingsOverride : SubsystemSettings
    {
        uint _objectId;
        public uint ObjectId
        {
            get
            {
                return _objectId;
            }
            set
            {
                _objectId = value;
                OnPropertyChanged("ObjectId");
            }
        }

        uint _deviceKey;
        public uint DeviceKey
        {
            get
            {
                return _deviceKey;
            }
            set
            {
                _deviceKey = value;
                OnPropertyChanged("DeviceKey");
            }
        }
    }
}
