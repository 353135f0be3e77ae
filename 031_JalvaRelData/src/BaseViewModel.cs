/*
 * Gives view models property change notification: setting IsBusy raises PropertyChanged, and
 * CallerMemberName fills in the name of the property that called OnPropertyChanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace JalvaRel.Data
{
    /// <summary>
    /// Base of the view models: property change notification and a busy flag.
    /// </summary>
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        private bool _isBusy;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                // The event fires on every set, even when the value has not changed.
                _isBusy = value;
                OnPropertyChanged();
            }
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
