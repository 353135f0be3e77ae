using System.ComponentModel;

namespace JalvaRel.Data.PdFilter
{
    /// <summary>
    /// Whether the pulses of a source channel are checked against Channel (IsChecked); a channel is never related to
    /// itself (IsEnabled false).
    /// </summary>
    public class ChannelRelation : INotifyPropertyChanged
    {
        private bool _isChecked;
        private bool _isEnabled = true;

        public int Channel { get; set; }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                _isEnabled = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
