/*
 * A named, colored area bound to one phase and built from sectors; a phase value belongs to it
 * when any of its sectors accepts that value. Each settable property raises PropertyChanged for
 * data binding, except Count, whose change is announced only through ResetCount. Percent, Title
 * and Fill are computed on each read, and along with Count they are marked to be left out of XML
 * serialization.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using System.Xml.Serialization;
using JalvaRel.Server.Diagnostic.Tools.Properties;

namespace JalvaRel.Server.Diagnostic.Charts
{
    using System;
    using System.ComponentModel;


    public class PolarPrpdArea : INotifyPropertyChanged
    {
        private string _name;
        public string Name
        {
            get => _name;
            set
            {
                _name = value;

                OnPropertyChanged("Name");
            }
        }

        private PolarPrpdAreaPhase _phase;
        public PolarPrpdAreaPhase Phase
        {
            get => _phase;
            set
            {
                _phase = value;

                OnPropertyChanged("Phase");
            }
        }

        private string _description;
        public string Description
        {
            get => _description;
            set
            {
                _description = value;

                OnPropertyChanged(nameof(Description));
            }
        }

        private Color _color = Colors.Tomato;
        public Color Color
        {
            get => _color;
            set
            {
                _color = value;

                OnPropertyChanged(nameof(Color));
            }
        }

        private bool _isEnabled = true;
        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                _isEnabled = value;

                OnPropertyChanged(nameof(IsEnabled));
            }
        }

        /// <summary>
        /// True when at least one sector's own IsFits accepts the phase; an empty sector list gives
        /// false.
        /// </summary>
        public bool IsFits(double phase)
        {
            return _sectors.Any(s => s.IsFits(phase));
        }

        /// <summary>
        /// Shown by Percent as a percentage exactly as stored, with no scaling; its setter raises
        /// no PropertyChanged.
        /// </summary>
        private double _count;
        [XmlIgnore]
        public double Count
        {
            get => _count;
            set
            {
                _count = value;
            }
        }

        /// <summary>
        /// Leaves _count as it is and only raises change events for Count and Percent, so bound
        /// views read both again.
        /// </summary>
        public void ResetCount()
        {
            OnPropertyChanged("Count");
            OnPropertyChanged("Percent");
        }

        /// <summary>
        /// Math.Round uses banker's rounding to one decimal, so a count of 12.25 shows as "12.2%".
        /// </summary>
        [XmlIgnore]
        public string Percent => $@"{Math.Round(_count, 1)}%";

        [XmlIgnore]
        public string Title
        {
            get
            {
                string phase;

                // Any Phase other than A or B, including undefined enum values, shows as C; e.g.
                // Name "Zone" with phase B gives "Zone (<localized Phase> B)".
                switch (Phase)
                {
                    case PolarPrpdAreaPhase.A:
                        phase = "A";
                        break;
                    case PolarPrpdAreaPhase.B:
                        phase = "B";
                        break;
                    default:
                        phase = "C";
                        break;
                }

                return $"{Name} ({Resources.Phase} {phase})";
            }
        }

        /// <summary>
        /// Builds a new brush from the current color on every read.
        /// </summary>
        [XmlIgnore]
        public Brush Fill => new SolidColorBrush(_color);

        /// <summary>
        /// Replacing the collection raises Sectors; adding or removing sectors raises only the
        /// collection's own change events.
        /// </summary>
        private ObservableCollection<PolarPrpdSector> _sectors = new ObservableCollection<PolarPrpdSector>();
        public ObservableCollection<PolarPrpdSector> Sectors
        {
            get => _sectors;
            set
            {
                _sectors = value;

                OnPropertyChanged(nameof(Sectors));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
