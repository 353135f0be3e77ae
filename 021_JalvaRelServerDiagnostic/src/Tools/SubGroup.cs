using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// A named group with a check mark. Only IsChecked raises PropertyChanged, so a Name changed
    /// after binding does not reach the view.
    /// </summary>
    public class SubGroup: INotifyPropertyChanged
    {
        private bool _isChecked;

        /// <summary>
        /// Событие изменения параметра.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Вызвает событие изменения параметра.
        /// </summary>
        /// <param name="propertyName">Имя параметра.</param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The null check skips raising the event when nothing is subscribed.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Имя группы.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Указывает, выбрана ли данная группа.
        /// </summary>
        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                _isChecked = value;
                OnPropertyChanged("IsChecked");
            }
        }
    }
}
