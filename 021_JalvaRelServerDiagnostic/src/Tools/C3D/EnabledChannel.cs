/*
 * Holds one channel entry: an integer key, a display string, an optional PdChannel source and an
 * on/off flag that starts on. Setting Key, Value or IsEnabled raises PropertyChanged with that
 * property's name, even when the new value equals the old one, so a bound view refreshes. Source
 * raises nothing, so bindings to it do not update when it is reassigned.
 */
using JalvaRel.Data;
using System.ComponentModel;

namespace JalvaRel.Server.Diagnostic.Tools.C3D
{
    internal sealed class EnabledChannel : INotifyPropertyChanged
    {
        private string _value;
        private int _key;
        private bool _isEnabled = true;

        public EnabledChannel(int key, string value)
        {
            _key = key;
            _value = value;
        }

        public PdChannel<IComplexPulse> Source { get; set; }

        public string Value
        {
            get => _value;
            set
            {
                _value = value;
                OnPropertyChanged( nameof(Value));
            }
        }

        public int Key
        {
            get => _key;
            set
            {
                _key = value;
                OnPropertyChanged(nameof(Key));
            }
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                _isEnabled = value;
                OnPropertyChanged(nameof(IsEnabled));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
