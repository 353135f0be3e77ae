/*
 * Shows details of one PD result: channel name, phase, average frequency and a Q02 amplitude with
 * its unit. Setting Defect selects one of two views. Results with a classification go to
 * modernView. Others go to classicView, whose amplitude text is computed on a background task and
 * written back on the UI thread only if Defect has not changed in the meantime. The converters
 * below map a ResultDescription to display strings. Every converter here throws in ConvertBack, so
 * their bindings must be one-way.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using JalvaRel.PdExpert;
using JalvaRel.Server.Diagnostic.Tools.Properties;
using JalvaRel.Data;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Interaction logic for PdDefectInfoControl.xaml
    /// </summary>
    public partial class PdDefectInfoControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Changed only through IsSmall.
        /// </summary>
        private bool _isSmall;
        private Visibility _powerVisible;

        public PdDefectInfoControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Always Visible.
        /// </summary>
        public Visibility TorrozoHide => Visibility.Visible;

        public Dictionary<int, string> ChannelNames
        {
            get { return (Dictionary<int, string>)GetValue(ChannelNamesProperty); }
            set { SetValue(ChannelNamesProperty, value); }
        }

        public bool IsSmall
        {
            get
            {
                return _isSmall;
            }
            // A change of value in either direction clears the border's margin, padding,
            // background and brush; setting the same value again does nothing.
            set
            {
                if (_isSmall == value)
                    return;
                _isSmall = value;
                border.Margin = new Thickness(0);
                border.Padding = new Thickness(0);
                border.Background = null;
                border.BorderBrush = null;
            }
        }

        public ResultDescription Defect
        {
            get { return (ResultDescription)GetValue(DefectProperty); }
            set { SetValue(DefectProperty, value); }
        }


        /// <summary>
        /// The metadata default is one dictionary instance shared by every control that never sets
        /// its own ChannelNames.
        /// </summary>
        public static readonly DependencyProperty ChannelNamesProperty = DependencyProperty.Register("ChannelNames", typeof(Dictionary<int, string>), typeof(PdDefectInfoControl), new FrameworkPropertyMetadata(new Dictionary<int, string>()));
        /// <summary>
        /// DefectChanged runs on each new Defect value, including null.
        /// </summary>
        public static readonly DependencyProperty DefectProperty = DependencyProperty.Register("Defect", typeof(ResultDescription), typeof(PdDefectInfoControl), new FrameworkPropertyMetadata(null, DefectChanged));


        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        /// <summary>
        /// Starts as Visible, the enum's default value, and raises PropertyChanged on every set,
        /// even when the value is unchanged.
        /// </summary>
        public Visibility PowerVisible
        {
            get
            {
                return _powerVisible;
            }
            set
            {
                _powerVisible = value;
                OnPropertyChanged("PowerVisible");
            }
        }

        /// <summary>
        /// Static callback required by the dependency property; it forwards to the instance method.
        /// </summary>
        private static void DefectChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is PdDefectInfoControl ctl)
            {
                ctl.DefectChanged();
            }
        }

        /// <summary>
        /// A null Defect leaves both views as they were. Without a classification result, the Q02
        /// task receives the Defect as state so its result can later be matched against the current
        /// Defect, and modernView's previous result is cleared.
        /// </summary>
        internal void DefectChanged()
        {
            if (Defect != null)
            {
                if (Defect.Domain.ClassificationResult == null)
                {
                    Task.Factory.StartNew(state =>
                    {
                        GetQ02(state);
                    }, Defect);
                    classicView.Visibility = Visibility.Visible;
                    modernView.Visibility = Visibility.Collapsed;
                    modernView.ClassificationResult = null;

                }
                else
                {
                    classicView.Visibility = Visibility.Collapsed;
                    modernView.Visibility = Visibility.Visible;
                    modernView.ClassificationResult = Defect.Domain.ClassificationResult;
                }
            }
        }

        /// <summary>
        /// Any exception thrown here is swallowed and leaves q02Box with its previous text.
        /// </summary>
        private void GetQ02(object state)
        {
            try
            {
                if (state is ResultDescription res)
                {
                    var pulse = res.Domain.FirstOrDefault();
                    double value = 0;
                    bool isHf = false;
                    // Matrix step: isHf follows the Amplitude scale type. An IPdMatrix source
                    // gives Q02mV / 1000 when IsHf is set (2500 becomes 2.5) and Amplitude
                    // otherwise. Any other source uses CalculateQ02 with the ConvertVToNC setting.
                    if (res.Domain.Matrix != null)
                    {
                        isHf = res.Domain.Matrix.ScaleType == PDMatrixScaleType.Amplitude;
                        if (res.Domain.Matrix.Source is IPdMatrix pdm)
                        {
                            if (pdm.IsHf)
                            {
                                value = pdm.Q02mV / 1000.0;
                            }
                            else
                            {
                                value = pdm.Amplitude;
                            }
                        }
                        else
                            value = res.Domain.Matrix.CalculateQ02(Settings.Default.ConvertVToNC);
                    }
                    // A first pulse, when present, overrides the matrix value. An HF owner forces
                    // isHf and uses GetQ02, multiplied by the owner's Sens when ConvertVToNC is
                    // on; otherwise GetQ02Signed is used and isHf keeps the matrix result.
                    if (pulse != null)
                    {
                        if (pulse.Owner.IsHF)
                        {
                            isHf = true;
                            value = Settings.Default.ConvertVToNC ? res.Domain.GetQ02() * pulse.Owner.Sens : res.Domain.GetQ02();
                        }
                        else
                        {
                            value = res.Domain.GetQ02Signed();
                        }
                    }
                    // Invoke blocks the background task until the UI thread applies the text. The
                    // third argument is true only when a first pulse exists and its owner measures
                    // in DBAE.
                    Dispatcher.Invoke(new Action<double, bool, bool>((amp, ishf, dbae) =>
                    {
                        // A newer Defect may have been set while this one was computed; that
                        // Defect's own task fills the box.
                        if (!ReferenceEquals(Defect, res))
                            return;
                        if (dbae)
                        {
                            PowerVisible = Visibility.Collapsed;
                        }
                        else
                        {
                            PowerVisible = Visibility.Visible;
                        }
                        // Unit choice: HF values show the nC or volt text depending on
                        // ConvertVToNC, DBAE values show the DBAE text, and anything else shows
                        // the DBMs text.
                        if (ishf)
                        {
                            q02Box.Text = $"{amp.SmartRound()} {(Settings.Default.ConvertVToNC ? Properties.Resources.Ncls : Properties.Resources.Volts)}";
                        }
                        else if (dbae)
                        {
                            q02Box.Text = $"{amp.SmartRound()} {Properties.Resources.DBAE}";
                        }
                        else
                        {
                            q02Box.Text = $"{amp.SmartRound()} {Properties.Resources.DBMs}";
                        }
                    }), value, isHf, pulse?.Owner?.MeasurementType == MeasurementType.DBAE);
                }
            }
            catch
            {

            }
        }
    }
    internal sealed class AmpColonConverter : IValueConverter
    {
        /// <summary>
        /// Passes the value through unchanged.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
    internal sealed class ScaleTypeConverter : IValueConverter
    {
        /// <summary>
        /// A value that is not a result gives the Pdi text without a colon. A result with an
        /// Energy-scale matrix gives the Energy label; any other result gives the Pdi label, both
        /// followed by the colon text.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var res = value as ResultDescription;
            if (res == null) return Resources.Pdi;
            if (res != null && res.Domain.Matrix != null && res.Domain.Matrix.ScaleType == PDMatrixScaleType.Energy)
            {
                return Resources.Energy + Resources.Colon;
            }
            return Resources.Pdi + Resources.Colon;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
    internal sealed class DefectPhaseConverter : IValueConverter
    {
        /// <summary>
        /// An undefined phase shows "~". Otherwise a name configured in SourceSettings.PhaseNames
        /// wins; without one, A and B map to their resources and every other phase gets the phase C
        /// text. Null or non-result input gives null.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var res = value as ResultDescription;
            if (res != null)
            {
                if (res.IsPhaseUndefined)
                {
                    return "~";
                }
                else
                {
                    var ph = res.DeterminePhaseFromShift();
                    if (res.SourceSettings != null && res.SourceSettings.PhaseNames.TryGetValue(ph, out string name))
                    {
                        return name;
                    }
                    else
                    {
                        switch (ph)
                        {
                            case ChannelPhase.A:
                                return Resources.PD_PhaseA;
                            case ChannelPhase.B:
                                return Resources.PD_PhaseB;
                            default:
                                return Resources.PD_PhaseC;
                        }
                    }
                }
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
    internal sealed class FreqAverageConverter : IValueConverter
    {

        /// <summary>
        /// A zero average shows "~". Otherwise the value is shown with two decimals and the MHz
        /// text, so 3.14159 gives 3.14. string.Format uses the thread's current culture here, not
        /// the culture argument.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var res = value as ResultDescription;
            if (res != null)
            {
                if (res.Domain.FreqAvg == 0)
                {
                    return "~";
                }
                else
                {
                    return string.Format("{0:0.00} {1}", res.Domain.FreqAvg, Resources.MHZ);
                }
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
    internal sealed class ChannelNameSelector : IMultiValueConverter
    {
        /// <summary>
        /// values[0] is the result and values[1] the name map. Fewer than two values, or either
        /// value of the wrong type, gives null. A channel absent from the map gets
        /// DefaultChannelPattern with a 1-based number, so channel 0 is formatted with 1.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length > 1)
            {
                var res = values[0] as ResultDescription;
                var d = values[1] as Dictionary<int, string>;
                if (d != null && res != null)
                {
                    if (!d.TryGetValue(res.Channel, out string val))
                    {
                        val = string.Format(Resources.DefaultChannelPattern, res.Channel + 1);
                    }
                    return val;
                }
            }
            return null;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    internal sealed class StringVisibleConverter : IValueConverter
    {
        /// <summary>
        /// Null, empty or non-string values collapse; any other string is visible.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (string.IsNullOrEmpty(value as string))
            {
                return Visibility.Collapsed;
            }
            return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
