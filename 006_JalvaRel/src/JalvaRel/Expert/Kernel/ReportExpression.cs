/*
 * One localized text: Value in the language named by Culture, where an empty Culture marks the
 * fallback text. Both setters raise PropertyChanged with their own property name.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace Jalvarel.Expert.Kernel
{
    public sealed class ReportExpression : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Matched case-insensitively against a full culture name such as ru-RU or a two-letter
        /// language such as ru.
        /// </summary>
        private string _culture;
        public string Culture
        {
            get
            {
                return _culture;
            }
            set
            {
                _culture = value;
                OnPropertyChanged("Culture");
            }
        }

        private string _value;
        public string Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
                OnPropertyChanged("Value");
            }
        }
    }
}
