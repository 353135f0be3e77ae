/*
 * Holds one bindable tunnel condition: a TunnelCondition comparison and a host string. Each setter
 * raises PropertyChanged with its property name, even when the value is unchanged. The defaults
 * are NotEquals and 127.0.0.1.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
namespace JalvaRel.Server.Tunnel
{
    public class TunnelSettingsCondition : INotifyPropertyChanged
    {
        private TunnelCondition _condition = TunnelCondition.NotEquals;
        public TunnelCondition Condition
        {
            get { return _condition; }
            set
            {
                _condition = value;
                OnPropertyChanged("Condition");
            }
        }

        /// <summary>
        /// Computed on every read from the enum's values and never stored; XmlIgnore keeps it out
        /// of serialized XML.
        /// </summary>
        [XmlIgnore]
        public Array All
        {
            get { return Enum.GetValues(typeof(TunnelCondition)); }

        }

        private string _host = "127.0.0.1";
        public string Host
        {
            get { return _host; }
            set
            {
                _host = value;
                OnPropertyChanged("Host");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
