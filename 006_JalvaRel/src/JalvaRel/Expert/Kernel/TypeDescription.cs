/*
 * Pairs a device type name with an expression key, both plain strings, and raises PropertyChanged
 * with the property's name whenever either one is assigned.
 */
using System.ComponentModel;

namespace Jalvarel.Expert.Kernel
{
    /// <summary>
    /// TypeDescription implements type of expression associated with key of device
    /// </summary>
    public sealed class TypeDescription : INotifyPropertyChanged
    {
        string _deviceType;
        public string DeviceType
        {
            get
            {
                return _deviceType;
            }
            set
            {
                // No validation: null or empty strings are stored and notified like any other
                // value.
                _deviceType = value;
                OnPropertyChanged("DeviceType");
            }
        }

        string _expressionKey;
        public string ExpressionKey
        {
            get
            {
                return _expressionKey;
            }
            set
            {
                _expressionKey = value;
                OnPropertyChanged("ExpressionKey");
            }
        }

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Does nothing when no handler is attached, since the null-conditional call skips the
        /// invoke.
        /// </summary>
        void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
