using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace JalvaRel.UI
{
    /// <summary>
    /// Base of the view models: raises PropertyChanged for the calling property by default.
    /// </summary>
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
