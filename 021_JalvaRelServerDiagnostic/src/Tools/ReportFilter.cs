/*
 * One bindable filter entry holding a parent object key, a title and whether it takes part in the
 * report; each setter notifies bound views through PropertyChanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace JalvaRel.Server.Diagnostic.Tools
{
    public class ReportFilter : INotifyPropertyChanged
    {
        private long _idParent;
        private string _title;
        /// <summary>
        /// New filters start enabled, so they count in GetObjectFilter until switched off.
        /// </summary>
        private bool _isEnabled = true;

        public long IdParent {
            get { return _idParent; }
            set { _idParent = value; OnPropertyChanged();
            }
        }

        public string Title {
            get { return _title; }
            set { _title = value; OnPropertyChanged();}
        }

        public bool IsEnabled {
            get { return _isEnabled; }
            set { _isEnabled = value; OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name. Setters raise the event even when
        /// the value is unchanged.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
