/*
 * A WPF user control lets the user choose, for three amplitude channels, whether the colour scale
 * maximum is automatic or fixed, and what the fixed value is. Each setter changes a field and
 * restarts a 100 ms DispatcherTimer. A burst of edits therefore produces one ScaleChanged event,
 * raised when the timer ticks after the edits stop. On that tick the current values are written to
 * the application Settings and passed to listeners, with null standing for a channel left
 * automatic. The constructor reads the same settings back and inverts each stored "fixed" flag
 * into an E flag.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using JalvaRel.Filtering;
using System.Globalization;
using System.Windows.Threading;
using JalvaRel.Server.Diagnostic.Tools.Properties;

namespace JalvaRel.Server.Diagnostic.Charts {
    /// <summary>
    /// Negates bool values in both directions and passes any other value through unchanged, so a
    /// two-way binding round-trips: true becomes false on the way in and true again on the way
    /// back.
    /// </summary>
    class ScaleInverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            if (value is bool) {
                return !(bool)value;
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            if (value is bool) {
                return !(bool)value;
            }
            return value;
        }
    }

    public delegate void ColorScaleChangedEventHandler(object sender, ColorScaleChangedEventArgs e);

    /// <summary>
    /// A null maximum means that channel scales automatically, because its E flag was true when the
    /// event was raised.
    /// </summary>
    public class ColorScaleChangedEventArgs : EventArgs {
        public ColorScaleChangedEventArgs(double? fixedMaxAmpPPS, double? fixedMaxAmpUhf, double? fixedMaxAmp) {
            this.FixedMaxAmpPPS = fixedMaxAmpPPS;
            this.FixedMaxAmpUhf = fixedMaxAmpUhf;
            this.FixedMaxAmp = fixedMaxAmp;
        }
        public double? FixedMaxAmpPPS { get; private set; }

        public double? FixedMaxAmpUhf { get; private set; }

        public double? FixedMaxAmp { get; private set; }
    }

    /// <summary>
    /// Interaction logic for PDColorControl.xaml
    /// </summary>
    public partial class PDColorControl : UserControl, INotifyPropertyChanged {
        /// <summary>
        /// True means automatic scaling; Settings store the opposite, as the FixedPRPD, FixedUHF
        /// and FixedHF flags.
        /// </summary>
        private bool _eFixedMaxAmpPPS;
        private bool _eFixedMaxAmpUhf;
        private bool _eFixedMaxAmp;
        /// <summary>
        /// Debounce timer; it is started only by ResetTimer and stopped again on its first tick.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer() {Interval = TimeSpan.FromMilliseconds(100d) };
        private double _fixedMaxAmpPPS = 50;
        private double _fixedMaxAmpUhf = -20;
        private double _fixedMaxAmp = 2;

        public PDColorControl() {
            // Loading goes through the fields rather than the properties, so it neither restarts
            // the timer nor raises PropertyChanged.
            _eFixedMaxAmpPPS = !Settings.Default.FixedPRPD;
            this._fixedMaxAmpPPS = Settings.Default.FixedPRPD_V;
            _eFixedMaxAmp = !Settings.Default.FixedHF;
            this._fixedMaxAmp = Settings.Default.FixedHF_V;
            _eFixedMaxAmpUhf = !Settings.Default.FixedUHF;
            this._fixedMaxAmpUhf = Settings.Default.FixedUHF_V;
            InitializeComponent();
            _timer.Tick += _timer_Tick;
        }

        /// <summary>
        /// Reads true if either scale element is visible; the setter collapses both elements rather
        /// than hiding them, and it assigns only when the visibility actually differs.
        /// </summary>
        public bool Is3DVisible {
            get => scale3d0.Visibility == Visibility.Visible || scale3d1.Visibility == Visibility.Visible;
            set {
                var v = value ? Visibility.Visible : Visibility.Collapsed;
                if (this.scale3d0.Visibility != v) {
                    this.scale3d0.Visibility = v;
                }

                if (this.scale3d1.Visibility != v) {
                    this.scale3d1.Visibility = v;
                }
            }
        }

        public Visibility PPSVisible {
            get => ppsRoot.Visibility;
            set => ppsRoot.Visibility = value;
        }

        /// <summary>
        /// Stopping before starting restarts the interval, so the tick fires 100 ms after the most
        /// recent change, not after the first one.
        /// </summary>
        private void ResetTimer() {
            _timer.Stop();
            _timer.Start();
        }

        /// <summary>
        /// Stopping first makes each burst of edits yield a single event. Exceptions from Settings
        /// or from ScaleChanged handlers are swallowed here.
        /// </summary>
        private void _timer_Tick(object sender, EventArgs e) {
            try {
                _timer.Stop();
                OnScaleChanged(this.RFixedMaxAmpPPS, this.RFixedMaxAmpUhf, this.RFixedMaxAmp);
            } catch {
            }
        }

        /// <summary>
        /// Unlike the value setters, the E setters restart the timer even when the value is
        /// unchanged, and they raise no PropertyChanged.
        /// </summary>
        public bool EFixedMaxAmpPPS {
            get => _eFixedMaxAmpPPS;
            set {
                _eFixedMaxAmpPPS = value;
                ResetTimer();
            }
        }

        public bool EFixedMaxAmpUhf {
            get => _eFixedMaxAmpUhf;
            set {
                _eFixedMaxAmpUhf = value;
                ResetTimer();
            }
        }

        public bool EFixedMaxAmp {
            get => _eFixedMaxAmp;
            set {
                _eFixedMaxAmp = value;
                ResetTimer();
            }
        }

        public double FixedMaxAmpPPS {
            get => this._fixedMaxAmpPPS;
            set {
                // An equal value returns early without restarting the timer. Otherwise the value
                // is clamped to 1..200, so 350 is stored as 200 and 0.5 as 1.
                if(value == this._fixedMaxAmpPPS) {
                    return;
                }
                if(value < 1) {
                    _fixedMaxAmpPPS = 1;
                } else if(value > 200) {
                    _fixedMaxAmpPPS = 200;
                } else { 
                    _fixedMaxAmpPPS = value;
                }
                this.ResetTimer();
                OnPropertyChanged(nameof(FixedMaxAmpPPS));
            }
        }

        public double FixedMaxAmpUhf {
            get => this._fixedMaxAmpUhf;
            set {
                if (value == this._fixedMaxAmpUhf) {
                    return;
                }
                // Clamped to -75..0, so 5 is stored as 0 and -90 as -75.
                if (value < -75) {
                    _fixedMaxAmpUhf = -75;
                } else if (value > 0) {
                    _fixedMaxAmpUhf = 0;
                } else {
                    _fixedMaxAmpUhf = value;
                }
                this.ResetTimer();
                OnPropertyChanged(nameof(FixedMaxAmpUhf));
            }
        }
        public double FixedMaxAmp {
            get => this._fixedMaxAmp;
            set {
                if (value == this._fixedMaxAmp) {
                    return;
                }
                // Clamped to 0.001..50, so 0 is stored as 0.001.
                if (value < 0.001) {
                    _fixedMaxAmp = 0.001;
                } else if (value > 50) {
                    _fixedMaxAmp = 50;
                } else {
                    _fixedMaxAmp = value;
                }
                this.ResetTimer();
                OnPropertyChanged(nameof(FixedMaxAmp));
            }        
        }

        /// <summary>
        /// Null while the channel is automatic, otherwise the clamped fixed value; the timer tick
        /// passes these three values on.
        /// </summary>
        public double? RFixedMaxAmpPPS {
            get {
                if (EFixedMaxAmpPPS) {
                    return null;
                }

                return FixedMaxAmpPPS;
            }
        }

        public double? RFixedMaxAmpUhf {
            get {
                if (EFixedMaxAmpUhf) {
                    return null;
                }

                return FixedMaxAmpUhf;
            }
        }

        public double? RFixedMaxAmp {
            get {
                if (EFixedMaxAmp) {
                    return null;
                }

                return FixedMaxAmp;
            }
        }

        public event ColorScaleChangedEventHandler ScaleChanged;

        /// <summary>
        /// Settings are taken from the fields, not from the arguments, so a channel left automatic
        /// still keeps its last fixed value for the next load.
        /// </summary>
        protected virtual void OnScaleChanged(double? fixedMaxAmpPPS, double? fixedMaxAmpUhf, double? fixedMaxAmp) {
            Settings.Default.FixedPRPD = !_eFixedMaxAmpPPS;
            Settings.Default.FixedPRPD_V = this._fixedMaxAmpPPS;
            
            Settings.Default.FixedHF = !_eFixedMaxAmp;
            Settings.Default.FixedHF_V = this._fixedMaxAmp;

            Settings.Default.FixedUHF = !_eFixedMaxAmpUhf;
            Settings.Default.FixedUHF_V = this._fixedMaxAmpUhf;

            ScaleChanged?.Invoke(this, new ColorScaleChangedEventArgs(fixedMaxAmpPPS, fixedMaxAmpUhf, fixedMaxAmp));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised only by the three value setters, after clamping, so a bound view shows the stored
        /// value.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
