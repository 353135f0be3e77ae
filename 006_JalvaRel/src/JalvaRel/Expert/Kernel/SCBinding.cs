/*
 * Holds one binding as a channel, a device number and an address, written as the short XML
 * attributes c, d and a. Every setter raises PropertyChanged so a bound view can refresh.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace Jalvarel.Expert.Kernel
{
    public sealed class SCBinding : INotifyPropertyChanged
    {
        int _channel;
        [XmlAttribute("c")]
        public int Channel
        {
            get
            {
                return _channel;
            }
            set
            {
                _channel = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// One-based view of the same zero-based field, not written to XML: setting VisibleChannel
        /// to 1 stores Channel 0, and Channel 4 reads back as 5. Each setter raises a notification
        /// for its own property name only.
        /// </summary>
        [XmlIgnore]
        public int VisibleChannel
        {
            get
            {
                return _channel + 1;
            }
            set
            {
                _channel = value - 1;
                OnPropertyChanged();
            }
        }

        uint _device;
        [XmlAttribute("d")]
        public uint Device
        {
            get
            {
                return _device;
            }
            set
            {
                _device = value;
                OnPropertyChanged();
            }
        }

        int _address;
        [XmlAttribute("a")]
        public int Address
        {
            get
            {
                return _address;
            }
            set
            {
                _address = value;
                OnPropertyChanged();
            }
        }

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the name of the calling property.
        /// </summary>
        void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
