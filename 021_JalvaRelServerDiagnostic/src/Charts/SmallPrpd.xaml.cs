/*
 * Renders a compact phase-resolved chart of pulse amplitude against phase for one channel, plus a
 * PDI trend strip, as a GDI+ bitmap off the UI thread, and shows it in a WPF image with amplitude
 * labels. Draw queues ProcessAcync on a task, which takes _lock and pulls the channel's descriptor
 * entry and buffer items. From these it builds phase/amplitude points, Q02 samples and the ready
 * PDI series, then calls DrawAsync. DrawAsync has DrawPrpd bin the points into a _prpd_mx by
 * _prpd_my grid and paint the bitmap, then marshals the result with Dispatcher.BeginInvoke to
 * SyncPrpd, which sets the image and the text labels. Charts in one SmallPrpdGroup can share
 * scales: Min/Max and PlotMax come in from the group, and changed ActualMin/ActualMax values are
 * reported back to it. Left clicks and the add button route the channel to the enclosing
 * RuntimeChannel.
 */
using JalvaRel.Data;
using JalvaRel.Data.IXVANOR;
using JalvaRel.PdExpert;
using JalvaRel.Server.Diagnostic.Tools.Properties;
using netExtensionLib.net4.Wpf;
using OxyPlot;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// Логика взаимодействия для SmallPrpd.xaml
    /// </summary>
    public partial class SmallPrpd : UserControl, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Serializes ProcessAcync runs on this control, so data preparation and the nested
        /// DrawAsync/DrawPrpd call happen one pass at a time per chart.
        /// </summary>
        private readonly object _lock = new object();

        private bool _isSelected;
        private uint _channel;
        private double _pdiText;
        private bool _isProcessing;
        /// <summary>
        /// 256-colour palette indexed by a grid cell's absolute count, scaled from 0..nmax onto
        /// 0..Colors.Count-1.
        /// </summary>
        private readonly OxyPlot.OxyPalette _ppalette = PRPDControl.GetPalette(256);
        /// <summary>
        /// Null until the first DrawAsync pass; afterwards it records whether the last data set had
        /// no points, so that a second empty set in a row skips the redraw.
        /// </summary>
        private bool? _nullData;
        private bool _commonScale;
        /// <summary>
        /// Min and Max are scale bounds set from outside, normally by the group. ActualMin and
        /// ActualMax are the bounds this chart computed, and they are reported back through their
        /// setters.
        /// </summary>
        private double? _min;
        private double? _max;
        private double? _actualMin;
        private double? _actualMax;
        /// <summary>
        /// Lower bound of the UHF amplitude axis. DrawPrpd uses Math.Min(0, _uhfMin), so with the
        /// default of -75 the UHF axis starts at -75.
        /// </summary>
        private double _uhfMin = -75;
        /// <summary>
        /// Grid resolution of 256 phase bins by 96 amplitude bins. DrawPrpd allocates the grid on
        /// every draw, so new values take effect on the next draw.
        /// </summary>
        private int _prpd_mx = 256;
        private int _prpd_my = 96;

        /// <summary>
        /// Half-transparent fill for the area under the PDI trend. _plotPen draws its outline.
        /// </summary>
        private SolidBrush _fill = new SolidBrush(System.Drawing.Color.FromArgb(128, System.Drawing.Color.DodgerBlue));
        private Pen _ampLinePen = new Pen(System.Drawing.Color.Tomato, 1);
        private readonly Pen _plotPen = new Pen(System.Drawing.Color.DarkBlue, 1);
        private bool _textVisible=true;
        /// <summary>
        /// NaN means no value yet. AddPlot treats a NaN _plotMax as a common plot maximum that the
        /// group has not set.
        /// </summary>
        private double _plotMax = double.NaN;
        private double _actualPlotMax = double.NaN;

        public MeasurementType MeasurementType { get; set; } = MeasurementType.Undefined;

        public SmallPrpd()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Changing the selection only swaps the border brush, blue when selected and gray
        /// otherwise. Setting the same value again returns early and leaves the brush as it is.
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                if (_isSelected == value)
                {
                    return;
                }
                _isSelected = value;
                if (_isSelected)
                {
                    selectionBorder.BorderBrush = System.Windows.Media.Brushes.DodgerBlue;
                }
                else
                {
                    selectionBorder.BorderBrush = System.Windows.Media.Brushes.Gray;
                }
            }
        }

        public SmallPrpdGroup PrpdGroup { get; set; }

        /// <summary>
        /// Read by DrawPrpd as the bottom of the UHF axis on the next draw.
        /// </summary>
        public double UhfMin
        {
            get
            {
                return _uhfMin;
            }
            set
            {
                _uhfMin = value;
            }
        }

        public int Prpd_mx
        {
            get
            {
                return _prpd_mx;
            }
            set
            {
                _prpd_mx = value;
            }
        }

        public int Prpd_my
        {
            get
            {
                return _prpd_my;
            }
            set
            {
                _prpd_my = value;
            }
        }

        /// <summary>
        /// Maps value linearly from [min, max] onto [minScale, maxScale] and clamps to that range.
        /// Example: phase 180 on 0..360 onto 0..255 gives 127.5, which callers truncate to 127.
        /// When max equals min the division gives NaN or infinity, and the method returns minScale.
        /// </summary>
        private static double Scale(double value,
                                            double min,
                                                double max,
                                                    double minScale,
                                                        double maxScale)
        {
            double result = minScale + (value - min) / (max - min) * (maxScale - minScale);

            if (double.IsNaN(result) || double.IsInfinity(result))
            {
                return minScale;
            }

            if (result < minScale)
            {
                return minScale;
            }

            if (result > maxScale)
            {
                return maxScale;
            }

            return result;
        }

        /// <summary>
        /// Same linear map with no clamping and no NaN guard. AddPlot uses it for PDI heights and
        /// checks the result for NaN and infinity itself.
        /// </summary>
        private static double ScaleUncecked(double value,
                                            double min,
                                                double max,
                                                    double minScale,
                                                        double maxScale)
        {
            return minScale + (value - min) / (max - min) * (maxScale - minScale);
        }


        /// <summary>
        /// Header is derived from Channel, so both change notifications are raised.
        /// </summary>
        public uint Channel
        {
            get
            {
                return _channel;
            }
            set
            {
                _channel = value;
                OnPropertyChanged(nameof(Channel));
                OnPropertyChanged(nameof(Header));

            }
        }

        public Dictionary<int, string> ChannelNames { get; set; }

        /// <summary>
        /// Uses the name from ChannelNames when the zero-based channel is a key. Otherwise it uses
        /// the localized channel label with a one-based number, so channel 0 shows as "… 1".
        /// </summary>
        public string Header
        {
            get
            {
                if (ChannelNames != null && ChannelNames.ContainsKey((int)Channel))
                {
                    return ChannelNames[(int)Channel];
                }
                return $"{(global::JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Channel)} {Channel + 1}";
            }
        }

        public double PdiText
        {
            get
            {
                return _pdiText;
            }
            set
            {
                _pdiText = value;
                OnPropertyChanged(nameof(PdiText));
            }
        }

        public bool IsUhf { get; set; }

        /// <summary>
        /// Fire-and-forget: returns at once, and the work runs on a task. bx sets the pixel width
        /// of the square chart, from which DrawPrpd derives the bitmap height. Failures are
        /// swallowed further down, so the caller never sees them.
        /// </summary>
        public void Draw(MonitorDataBuffer buffer, int bx, int by)
        {
            Task.Factory.StartNew(ProcessAcync, new DrawArds() { Buffer = buffer, Bx = bx, By = by });
        }

        /// <summary>
        /// Carries one draw request and the data ProcessAcync prepares for it through DrawPrpd and
        /// on to SyncPrpd. Lenght is the time span covered by Q02Data, and Sens and Freq come from
        /// the channel descriptor.
        /// </summary>
        private sealed class DrawArds
        {
            public MonitorDataBuffer Buffer { get; set; }
            public IEnumerable<PrpdData> Data { get; set; }
            public float[] Q02Data { get; set; }
            public KeyValuePair<DateTime, double>[] Pdi { get; set; }
            public bool IsUhf { get; set; }
            public int Bx { get; set; }
            public int By { get; set; }
            public TimeSpan Lenght { get; set; }

            public double Sens { get; set; }

            public double Freq { get; set; }
        }

        /// <summary>
        /// True while ProcessAcync holds _lock. The finally block resets it, even when processing
        /// throws.
        /// </summary>
        public bool IsProcessing
        {
            get
            {
                return _isProcessing;
            }

            set
            {
                _isProcessing = value;
            }
        }

        /// <summary>
        /// Refreshed from the channel descriptor on every processing pass.
        /// </summary>
        public double SensHF { get; set; }

        /// <summary>
        /// Task body started by Draw. It does nothing unless state is a DrawArds and the buffer
        /// holds both a descriptor entry and items for this Channel. Any exception is swallowed, so
        /// a failed pass leaves the previous image in place.
        /// </summary>
        private void ProcessAcync(object state)
        {
            lock (_lock)
            {
                try
                {
                    _isProcessing = true;

                    if (state is DrawArds args)
                    {
                        // The descriptor entry supplies the sensitivity, the UHF flag and the
                        // phase conversion. The buffer items supply the measurements, keyed by
                        // time.
                        var data = args.Buffer.Descriptor.Data.FirstOrDefault(j => j.Channel == Channel);
                        var values = args.Buffer.Items.Where(j => j.Key == Channel).Select(j => j.Value).FirstOrDefault();
                        if (values != null && data != null)
                        {
                            SensHF = data.Sens;
                            IsUhf = data.IsUHF;
                            // Q02 samples are taken over the buffer's MaxKeepSeconds window. An
                            // empty item set gives an empty array and a zero span instead.
                            if (values.Count > 0)
                            {
                                KeyValuePair<TimeSpan, float[]> q02 = values.GetQ02Data(TimeSpan.FromSeconds(args.Buffer.MaxKeepSeconds));
                                args.Q02Data = q02.Value;
                                args.Lenght = q02.Key;
                            }
                            else
                            {
                                args.Q02Data = new float[] { };
                                args.Lenght = TimeSpan.FromTicks(0);
                            }
                            // Flattens every non-blocked pulse into one point. Amplitude is the
                            // pulse's actual amplitude, and phase is converted through the
                            // descriptor for this channel. Null pulses are skipped.
                            args.Data = values.Where(j => j.Value.Pulses.Count > 0)
                                              .SelectMany(j => j.Value.Pulses)
                                              .Where(j => j != null && !j.IsBlocked)
                                              .Select(j => new PrpdData()
                                              {
                                                  Amp = j.ActualAmplitude,
                                                  Phase = args.Buffer.Descriptor.GetPhase(j.Phase, data)
                                              }).ToArray();

                            args.IsUhf = data.IsUHF;
                            // Only ready entries feed the PDI trend, ordered by timestamp, because
                            // AddPlot maps time to x in sequence.
                            args.Pdi = values.Where(j=>j.Value.IsReady)
                                      .Select(j => new KeyValuePair<DateTime, double>(j.Key, j.Value.PDI))
                                                        .OrderBy(j => j.Key).ToArray();
                            args.Sens = data.Sens;
                            args.Freq = args.Buffer.Descriptor.Freq;
                            // Called synchronously while _lock is held, so bitmap rendering for
                            // this chart is serialized too.
                            DrawAsync(args);
                        }
                    }
                }
                catch
                {
                }
                finally
                {
                    _isProcessing = false;
                }
            }
        }

        /// <summary>
        /// Public entry point that takes a prepared DrawArds. Any other object returns at once.
        /// Errors are swallowed, and no image update is queued for them.
        /// </summary>
        public void DrawAsync(object state)
        {
            try
            {
                var args = state as DrawArds;
                if (args == null)
                {
                    return;
                }

                var d = !args.Data.Any();

                // A redraw is skipped only when both the previous and the current data sets are
                // empty. The first empty set still draws once, with the gray "no data" overlay.
                if (_nullData.HasValue)
                {
                    if (d && _nullData.Value)
                    {
                        return;
                    }
                }

                var bitmap = DrawPrpd(args, out double? p, out double? n, out double min, out double max);
                // SyncPrpd touches WPF elements, so it is queued on the control's dispatcher at
                // Background priority. The bitmap and the computed scale travel with it.
                Dispatcher.BeginInvoke(new Action<Bitmap, double?, double?, double, double, DrawArds>(SyncPrpd),
                                        DispatcherPriority.Background,
                                           bitmap,
                                                p,
                                                    n,
                                                        min,
                                                            max,
                                                                 args);

                // Recorded after queuing, so the next pass compares against this one.
                _nullData = d;

            }
            catch
            {
            }
        }

        /// <summary>
        /// Shows or hides a Q02 label and positions it by top margin. Example: height 100, min -10,
        /// max 10 and value 5 scale to 75, giving a top margin of 25. A null value collapses the
        /// label.
        /// </summary>
        private void SetQ02BlockPosition(TextBlock text, double? value, double height, double min, double max, double ampFactor)
        {
            try
            {
                if (value.HasValue)
                {
                    if (text.Visibility != Visibility.Visible)
                    {
                        text.Visibility = Visibility.Visible;
                    }
                    text.Text = (value.Value * ampFactor).SmartRound().ToString();
                    text.Margin = new Thickness(0, height - Scale(value.Value, min, max, 0, height), 0, 0);
                }
                else
                {
                    if (text.Visibility != Visibility.Collapsed)
                    {
                        text.Visibility = Visibility.Collapsed;
                    }
                }
            }
            catch
            {
            }
        }

        public bool IsAmplitudeInNc { get; set; }

        /// <summary>
        /// Returns 1000 for amplitude shown in mV, which is the unit GetUnits chooses for Amplitude
        /// without nC. Every other case returns 1. The factor multiplies axis labels and p/n values
        /// only when they are displayed.
        /// </summary>
        public double GetAmpFactor()
        {
            if (MeasurementType == MeasurementType.Amplitude && !IsAmplitudeInNc)
            {
                return 1000;
            }
            return 1;
        }

        /// <summary>
        /// Starts from the dBm unit. Undefined and any unlisted type keep it.
        /// </summary>
        private string GetUnits()
        {
            string units = global::JalvaRel.Server.Diagnostic.Tools.Properties.Resources.DBMs;
            switch (MeasurementType)
            {
                case MeasurementType.Undefined:
                    break;
                case MeasurementType.Amplitude:
                    if (IsAmplitudeInNc)
                    {
                        units = global::JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Ncls;
                    }
                    else
                    {
                        units = global::JalvaRel.Server.Diagnostic.Tools.Properties.Resources.mV;
                    }
                    break;
                case MeasurementType.Power:
                    units = global::JalvaRel.Server.Diagnostic.Tools.Properties.Resources.DBMs;
                    break;
                case MeasurementType.Energy:
                    units = global::JalvaRel.Server.Diagnostic.Tools.Properties.Resources.DBAE;
                    break;
                case MeasurementType.Flux:
                    units = global::JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Volts;
                    break;
                case MeasurementType.PreAmp:
                    units = global::JalvaRel.Server.Diagnostic.Tools.Properties.Resources.mV;
                    break;
                case MeasurementType.UHFmV:
                    units = global::JalvaRel.Server.Diagnostic.Tools.Properties.Resources.DBmV;
                    break;
                case MeasurementType.UHFuV:
                    units = global::JalvaRel.Server.Diagnostic.Tools.Properties.Resources.I3Unit_dBuV;
                    break;
                default:
                    break;
            }
            return units;
        }

        /// <summary>
        /// Runs on the UI thread. A null bitmap clears the image and skips the axis labels, but the
        /// power and amplitude text boxes below are still refreshed from the group buffer.
        /// </summary>
        private void SyncPrpd(Bitmap bmp, double? p, double? n, double minAmp, double maxAmp, DrawArds args)
        {

            double factor = GetAmpFactor();
            try
            {
                if (bmp == null)
                {
                    image.Source = null;
                }
                else
                {
                    image.Source = bmp.ToImageSource();

                    double min = minAmp;
                    double max = maxAmp;
                    // HF axes are symmetric from -max to max because DrawPrpd plots positive
                    // pulses above the centre and negative pulses below it. With ConvertVToNC the
                    // labels are scaled by Sens so they read in nC.
                    if (!args.IsUhf)
                    {
                        min = -maxAmp;
                        max = maxAmp;

                        if (Settings.Default.ConvertVToNC)
                        {
                            min *= args.Sens;
                            max *= args.Sens;
                        }
                    }
                    double bounds = Math.Abs(max - min);
                    int it = 0;
                    if (bounds != 0)
                    {
                        // Steps from min in fifths of the range. Step 0 is the axis minimum and is
                        // not labelled, and steps 1–4 fill a1..a4. Example: -10..10 steps by 4
                        // through -10, -6, -2, 2 and 6, so a1..a4 read -6, -2, 2 and 6 before the
                        // factor is applied.
                        for (double v = min; v < max; it++, v += bounds / 5)
                        {
                            switch (it)
                            {
                                case 1:
                                    a1.Text = (factor * v).SmartRound().ToString();
                                    break;
                                case 2:
                                    a2.Text = (factor * v).SmartRound().ToString();
                                    break;
                                case 3:
                                    a3.Text = (factor * v).SmartRound().ToString();
                                    break;
                                case 4:
                                    a4.Text = (factor * v).SmartRound().ToString();
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    // Labels are placed against the scale grid's rendered height, which is 0
                    // before layout has run.
                    double height = scaleGrid.ActualHeight;

                    SetQ02BlockPosition(ap, p, height, min, max, factor);
                    SetQ02BlockPosition(an, n, height, min, max, factor);
                }

                // The newest entry, by timestamp, of this channel's group buffer supplies the PDI
                // text.
                MonitorDataBufferItem values;
                if (PrpdGroup != null)
                {
                    if (PrpdGroup.Buffer.Items.TryGetValue(Channel, out values))
                    {
                        MonitorData last = values.OrderBy(i => i.Key).Select(i => i.Value).LastOrDefault();
                        if (last != null)
                        {
                            string time = global::JalvaRel.Server.Diagnostic.Tools.Properties.Resources.MWT;
                            string units = GetUnits();

                            string pdi = global::JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Pdi;

                            double q02 = 0;
                            if (last.Pulses.Count > 0)
                            {
                                q02 = last.Q02();
                            }

                            // For HF channels with ConvertVToNC, the amplitude text switches to nC
                            // units, matching p and n, which DrawPrpd already multiplied by Sens.
                            if (!IsUhf && Settings.Default.ConvertVToNC)
                            {
                                q02 *= PrpdGroup.Buffer.Descriptor.Data[(int)Channel].Sens;
                                units = global::JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Ncls;
                            }

                            // Amplitude shows PDI with one time unit. Power shows the same value
                            // under the energy label with another unit. Every other type clears
                            // the box.
                            switch (MeasurementType)
                            {
                                case MeasurementType.Amplitude:
                                    powerBox.Text = $"{pdi}={last.PDI.SmartRound()} {time}";
                                    break;
                                case MeasurementType.Power:
                                    time = global::JalvaRel.Server.Diagnostic.Tools.Properties.Resources.MKWT;
                                    pdi = global::JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Energy;
                                    powerBox.Text = $"{pdi}={last.PDI.SmartRound()} {time}";
                                    break;
                                default:
                                    powerBox.Text = null;
                                    break;
                            }
                            // Formats the Q02 amplitudes as negative and positive values separated
                            // by a slash, or as the single value present, followed by the units.
                            // The box is cleared when neither value exists.
                            if (p.HasValue || n.HasValue)
                            {
                                StringBuilder txt = new StringBuilder();
                                txt.Append(global::JalvaRel.Server.Diagnostic.Tools.Properties.Resources.AmplitudeShort);
                                txt.Append("=");

                                if (p.HasValue && n.HasValue)
                                {
                                    txt.Append((factor * n.Value).SmartRound());
                                    txt.Append("/");
                                    txt.Append((factor * p.Value).SmartRound());
                                }
                                else if (p.HasValue)
                                {
                                    txt.Append((factor * p.Value).SmartRound());
                                }
                                else if (n.HasValue)
                                {
                                    txt.Append((factor * n.Value).SmartRound());
                                }
                                txt.Append(" ");
                                txt.Append(units);
                                ampBox.Text = txt.ToString();
                            }
                            else
                            {
                                ampBox.Text = string.Empty;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Degrees to radians, e.g. 90 gives π/2. The reference sine in DrawPrpd uses it.
        /// </summary>
        private double ConvertToRadians(double angle)
        {
            return ((Math.PI / 180) * (angle));
        }

        /// <summary>
        /// When true, DrawPrpd widens its range to the group's Min/Max and reports
        /// ActualMin/ActualMax. AddPlot also follows PlotMax.
        /// </summary>
        public bool CommonScale
        {
            get
            {
                return _commonScale;
            }
            set
            {
                _commonScale = value;
            }
        }

        public double? Min
        {
            get
            {
                return _min;
            }
            set
            {
                _min = value;
            }
        }

        public double? Max
        {
            get
            {
                return _max;
            }
            set
            {
                _max = value;
            }
        }

        /// <summary>
        /// A changed value asks the group to recompute its common scale. Unchanged values return
        /// early, so repeated draws with the same range do not trigger it. This is called from
        /// DrawPrpd on a background thread while PrpdGroup is locked.
        /// </summary>
        public double? ActualMin
        {
            get
            {
                return _actualMin;
            }
            set
            {
                if (_actualMin == value)
                {
                    return;
                }

                _actualMin = value;
                if (PrpdGroup != null)
                {
                    PrpdGroup.UpdateCommonScale();
                }
            }
        }

        /// <summary>
        /// Same change-only notification as ActualMin, for the upper bound.
        /// </summary>
        public double? ActualMax
        {
            get
            {
                return _actualMax;
            }
            set
            {
                if (_actualMax == value)
                {
                    return;
                }

                _actualMax = value;
                if (PrpdGroup != null)
                {
                    PrpdGroup.UpdateCommonScale();
                }
            }
        }

        /// <summary>
        /// Rounds to the nearest integer, then counts up until it reaches a multiple of d, trying
        /// at most 2·d steps. Example: 12.3 with d = 5 goes 12 → 13 → 14 → 15. Negative input moves
        /// toward zero, e.g. -7 gives -5.
        /// </summary>
        private static double UpTo(double value, int d)
        {
            int result = (int)Math.Round(value);
            for (int i = 0; i < d * 2; i++)
            {
                if (result % d == 0)
                {
                    return result;
                }
                result++;
            }
            return result;
        }

        /// <summary>
        /// Rounds an HF maximum up to a multiple of 5, in nC when convertV2NC is set, then converts
        /// it back to volts. Values of 5 or less are left as they are. Example: 0.018 V with sens
        /// 1000 gives 18 nC, then 20, then 0.02 V.
        /// </summary>
        private static double UpToHf(double value, double sens, bool convertV2NC)
        {
            double x = value;
            if (convertV2NC)
            {
                x = x * sens;
            }
            if (x > 5)
            {
                x = UpTo(Math.Round(x), 5);
            }
            if (!convertV2NC)
            {
                return x;
            }
            return x / sens;
        }

        /// <summary>
        /// When true, DrawPrpd turns on anti-aliased text rendering.
        /// </summary>
        public bool TextVisible
        {
            get
            {
                return _textVisible;
            }
            set
            {
                _textVisible = value;
                OnPropertyChanged(nameof(TextVisible));
            }
        }

        /// <summary>
        /// Builds the chart bitmap and returns the Q02 levels (p for positive, n for negative) and
        /// the amplitude range used. It returns null when args is null or drawing throws.
        /// </summary>
        private Bitmap DrawPrpd(DrawArds args, out double? p, out double? n, out double min, out double max)
        {
            // Locks the group object shared by sibling charts, so group-wide scale updates and
            // draws do not overlap. A null PrpdGroup throws here, outside the try, and DrawAsync's
            // catch swallows it, so nothing is drawn.
            lock (PrpdGroup)
            {

                min = 0;
                max = 0;


                bool convertV2NC = Settings.Default.ConvertVToNC;
                p = default;
                n = default;
                bool hasData = false;


                if (args != null)
                {
                    try
                    {
                        // Signed hit counts per phase/amplitude cell, with positive pulses counted
                        // up and negative ones counted down.
                        int[,] data = new int[_prpd_mx, _prpd_my];

                        int x, y;
                        double k_x;
                        double k_y;


                        int nmin = 0;
                        // nmax starts at 1, so the colour scaling never divides by zero, even for
                        // a grid that is all zero.
                        int nmax = 1;
                        //scale factor
                        float bx = args.Bx;
                        // The bitmap is bx wide and bx + bx/3.5 tall: a square chart on top, then
                        // a blank band from bx to byy, then the PDI strip from byy down to by.
                        // Example: Bx = 140 gives by = 180 and byy = 154.
                        float by = args.Bx;
                        by = by + by / 3.5f;
                        float byy = args.Bx + (args.Bx * 0.1f);


                        if (args.Data.Any())
                        {
                            hasData = true;
                            min = 0;
                            // UHF values are plotted as they are, from at least _uhfMin up to the
                            // highest amplitude. HF values are plotted by magnitude, so the range
                            // is 0 up to the largest absolute amplitude.
                            if (args.IsUhf)
                            {
                                max = args.Data.Max(d => d.Amp);
                                min = Math.Min(min, _uhfMin);
                            }
                            else
                            {
                                max = args.Data.Max(d => Math.Abs(d.Amp));
                            }

                            bool fixedOn = PrpdGroup.IsFixedOn(args.IsUhf);

                            // Without a fixed scale, 12.5% headroom is added and the result is
                            // rounded. Example, UHF: -42 becomes -36.75, which UpTo rounds to -37
                            // and then raises to -35. HF uses UpToHf.
                            if (!fixedOn)
                            {
                                max = max + Math.Abs(max * 0.125);

                                if (args.IsUhf)
                                {
                                    max = UpTo(max, 5);
                                }
                                else
                                {
                                    max = UpToHf(max, args.Sens, convertV2NC);
                                }
                            }


                            // A fixed scale takes the given Min/Max as they are. Otherwise a
                            // common scale only widens the computed range, never narrows it, and
                            // the result is reported to the group through ActualMin/ActualMax.
                            if (fixedOn && Min.HasValue && Max.HasValue)
                            {
                                min = Min.Value;
                                max = Max.Value;
                            }
                            else
                            {
                                if (_commonScale)
                                {
                                    if (args.IsUhf)
                                    {
                                        if (Min.HasValue && Max.HasValue)
                                        {
                                            max = Math.Max(max, Max.Value);
                                            min = Math.Min(min, Min.Value);
                                        }
                                    }
                                    else
                                    {
                                        if (Max.HasValue)
                                        {
                                            max = Math.Max(max, Max.Value);
                                        }
                                    }

                                    ActualMin = min;
                                    ActualMax = max;
                                }

                            }


                            // Each point lands in one cell: phase maps from 0..360 onto the
                            // columns, and amplitude, or its absolute value for HF, maps from
                            // min..max onto the rows. Out-of-range values clamp to the edge cells.
                            foreach (PrpdData d in args.Data)
                            {
                                x = (int)Scale(d.Phase, 0, 360, 0, _prpd_mx - 1);
                                if (IsUhf)
                                {
                                    y = (int)Scale(d.Amp, min, max, 0, _prpd_my - 1);
                                }
                                else
                                {
                                    y = (int)Scale(Math.Abs(d.Amp), min, max, 0, _prpd_my - 1);
                                }

                                // Positive and negative pulses in the same cell cancel out, and an
                                // amplitude of exactly 0 counts as negative.
                                if (d.Amp > 0)
                                {
                                    data[x, y]++;
                                }
                                else
                                {
                                    data[x, y]--;
                                }

                                nmin = Math.Min(Math.Abs(data[x, y]), nmin);
                                // The largest absolute cell count, used to normalize the colours.
                                nmax = Math.Max(Math.Abs(data[x, y]), nmax);
                            }
                        }

                        // 24-bit RGB bitmap. The caller takes the returned object.
                        Bitmap bmp = new Bitmap((int)bx, (int)by, PixelFormat.Format24bppRgb);

                        using (Graphics g = System.Drawing.Graphics.FromImage(bmp))
                        {
                            // Dropping the sizes by one makes the frame and lines end on the last
                            // pixel row and column.
                            bx--;
                            by--;
                            g.CompositingQuality = CompositingQuality.HighSpeed;
                            g.PixelOffsetMode = PixelOffsetMode.HighSpeed;
                            g.InterpolationMode = InterpolationMode.Low;
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                            if (_textVisible)
                            {
                                g.TextRenderingHint = TextRenderingHint.AntiAlias;
                            }

                            //Аналоговая часть
                            g.FillRectangle(Brushes.WhiteSmoke, 0, 0, bx, bx);

                            // Grid lines go under the data cells.
                            DrawScales(args, min, max, bx, g, false, convertV2NC);

                            // Half a cell in each direction, so each cell is centred on its scaled
                            // position. Width and height both derive from bx because the chart
                            // area is square.
                            float dbx = (float)(bx) / _prpd_mx / 2;
                            float dby = (float)(bx) / _prpd_my / 2;

                            for (int i = 0; i < _prpd_mx; i++)
                            {
                                for (int j = 0; j < _prpd_my; j++)
                                {
                                    if (data[i, j] != 0)
                                    {
                                        // UHF cells span the full height. HF positive cells fill
                                        // the upper half, rising from the centre line, and HF
                                        // negative cells mirror them in the lower half, so a
                                        // larger row index lies further from the centre in both
                                        // halves.
                                        k_x = Scale(i, 0, _prpd_mx - 1, 0, bx);
                                        if (args.IsUhf)
                                        {
                                            k_y = Scale(j, 0, _prpd_my - 1, 0, bx);
                                        }
                                        else
                                        {
                                            if (data[i, j] > 0)
                                            {
                                                k_y = Scale(j, 0, _prpd_my - 1, 0, bx / 2) + bx / 2;
                                            }
                                            else
                                            {
                                                k_y = bx - Scale(j, 0, _prpd_my - 1, bx / 2, bx);
                                            }
                                        }

                                        // Colour comes from the cell's magnitude relative to nmax.
                                        // Example: count 3 with nmax 12 over 256 colours gives
                                        // index 63.
                                        OxyColor color = _ppalette.Colors[(int)Scale(Math.Abs(data[i, j]), 0, nmax, 0, _ppalette.Colors.Count - 1)];

                                        SolidBrush sb = new SolidBrush(System.Drawing.Color.FromArgb(255, color.R, color.G, color.B));
                                        g.FillRectangle(sb, (float)k_x - dbx, bx - ((float)k_y + dby), (float)bx / _prpd_mx + 1, (float)bx / _prpd_my + 1);
                                    }
                                }
                            }

                            double tp = 0;
                            double tn = 0;
                            float smax = 0;

                            // The UHF Q02 level is drawn and reported only when it is above -75.
                            // HF levels are computed separately from positive and negative samples
                            // and drawn above and below the centre line, and a value of 0 counts
                            // as absent. With conversion on, p and n are reported in nC.
                            if (IsUhf)
                            {
                                tp = args.Q02Data.GetQ02(args.Lenght, false, args.Freq, IsUhf);
                                if (tp > -75)
                                {
                                    smax = (float)Scale(tp, min, max, 0, bx);
                                    g.DrawLine(_ampLinePen, 0, bx - smax, bx, bx - smax);
                                }

                                if (tp > -75)
                                {
                                    p = tp;
                                }
                            }
                            else
                            {
                                tp = args.Q02Data.Where(d => d >= 0).GetQ02(args.Lenght, true, args.Freq, IsUhf);
                                tn = args.Q02Data.Where(d => d < 0).GetQ02(args.Lenght, true, args.Freq, IsUhf);

                                if (tp != 0)
                                {
                                    smax = (float)Scale(Math.Abs(tp), min, max, 0, bx / 2);
                                    g.DrawLine(_ampLinePen, 0, (bx / 2) - smax, bx, (bx / 2) - smax);
                                }

                                if (tn != 0)
                                {
                                    smax = (float)Scale(Math.Abs(tn), min, max, 0, bx / 2);
                                    g.DrawLine(_ampLinePen, 0, (bx / 2) + smax, bx, (bx / 2) + smax);
                                }

                                if (convertV2NC)
                                {
                                    if (tp != 0)
                                    {
                                        p = tp * args.Sens;
                                    }
                                    if (tn != 0)
                                    {
                                        n = tn * args.Sens;
                                    }
                                }
                                else
                                {
                                    if (tp != 0)
                                    {
                                        p = tp;
                                    }
                                    if (tn != 0)
                                    {
                                        n = tn;
                                    }
                                }
                            }


                            if (!args.IsUhf)
                            {
                                // The zero line between positive and negative HF halves.
                                g.DrawLine(new Pen(System.Drawing.Color.Gray, 1), 0f, bx / 2, bx, (float)(bx / 2));
                            }


                            // Reference sine over one mains period in 2° steps. It maps -1..1 onto
                            // the full height, so it peaks at 90°.
                            Pen fPen = new Pen(System.Drawing.Color.DodgerBlue, 1);
                            float px = 0;
                            float py = 0;
                            for (int i = 0; i <= 360; i += 2)
                            {
                                float bt_x = (float)Scale(i, 0, 360, 0, bx);
                                float bt_y = (float)Scale(Math.Sin(ConvertToRadians(i)), -1, 1, 0, bx);
                                g.DrawLine(fPen, px, bx - py, bt_x, bx - bt_y);
                                px = bt_x;
                                py = bt_y;
                            }

                            // Frames the chart and the PDI strip. The blank band between bx and
                            // byy is painted after the trend, so anything the trend draws above
                            // byy is covered.
                            g.DrawRectangle(new Pen(System.Drawing.Color.Gray, 1), 0, 0, bx, bx);                            
                            g.FillRectangle(new SolidBrush(System.Drawing.Color.White), 0, byy, bx, by - byy);            
                            g.DrawRectangle(new Pen(System.Drawing.Color.Gray, 1), 0, byy, bx, by - byy);

                            // A trend needs at least two PDI points.
                            if (args.Pdi.Length > 1)
                            {
                                AddPlot(args, by, bx, byy, g);
                            }

                            g.FillRectangle(new SolidBrush(System.Drawing.Color.White), 0, bx, bx, byy - (int)bx);
                            g.DrawRectangle(new Pen(System.Drawing.Color.Gray, 1), 0, bx, bx, byy - (int)bx);

                            if (!hasData) //Если нет данных, нужно закрасить все полупрозрачным серым для индикации
                            {
                                var color = OxyColor.FromAColor(75, OxyColors.Gray);
                                SolidBrush sb = new SolidBrush(System.Drawing.Color.FromArgb(128, color.R, color.G, color.B));
                                g.FillRectangle(sb, 0, 0, bx, by);
                            }
                        }

                        // The bitmap goes to SyncPrpd through the dispatcher, which turns it into
                        // the image source.
                        return bmp;
                    }
                    catch
                    {
                        // Any drawing error gives null, and SyncPrpd then clears the image.
                        return null;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Draws the PDI trend into the strip. Time maps across the full width, and values from
        /// 0..max map from by (bottom) up to bxx, with 10% headroom.
        /// </summary>
        void AddPlot(DrawArds args,
                            float by,
                                float bx,
                                    float bxx,
                                        Graphics graphics)
        {
            try
            {
                double min = 0;
                double max = args.Pdi.Max(i => i.Value);
                max = max + max * 0.1;

                double mint = args.Pdi.Min(i => i.Key.Ticks);
                double maxt = args.Pdi.Max(i => i.Key.Ticks);

                // Reported so the group can choose a common plot maximum.
                _actualPlotMax = max;

                // With a common scale, a missing or smaller group maximum asks the group to
                // recompute, and this pass keeps its own max. Otherwise the larger group value is
                // used, so sibling trends share a height.
                if (_commonScale)
                {
                    if (double.IsNaN(_plotMax))
                    {
                        PrpdGroup.UpdatePlotCommonScale();
                    }
                    else
                    {
                        if (max > _plotMax)
                        {
                            PrpdGroup.UpdatePlotCommonScale();
                        }
                        else
                        {
                            max = _plotMax;
                        }
                    }
                }


                float sx_p;
                float sy_p;

                // Starting far below any x value means the first point is always kept.
                float prev = int.MinValue;

                List<PointF> points = new List<PointF>();

                for (int i = 0; i < args.Pdi.Length; i++)
                {
                    sx_p = (float)Scale(args.Pdi[i].Key.Ticks, mint, maxt, 0, bx);
                    // Points less than one pixel from the last kept point are skipped, which thins
                    // dense series. Example: on a 140 px strip holding 1000 samples, only about
                    // one point per pixel survives.
                    if (Math.Abs(sx_p - prev) < 1)
                    {
                        continue;
                    }
                    sy_p = (float)ScaleUncecked(args.Pdi[i].Value, min, max, by, bxx);

                    if (double.IsNaN(sx_p) ||
                            double.IsNaN(sy_p) ||
                                double.IsInfinity(sx_p) ||
                                    double.IsInfinity(sy_p))
                    {
                        continue;
                    }

                    points.Add(new PointF(sx_p, sy_p));
                    prev = sx_p;
                }

                if (points.Count > 0)
                {

                    // First and last points are duplicated so the outline can be drawn as it is.
                    // Afterwards the duplicates are moved down to the baseline to close the filled
                    // area without a vertical stroke in the outline.
                    points.Insert(0,points[0]);
                    points.Add(points[points.Count-1]);

                    var pts = points.ToArray();

                    graphics.DrawLines(_plotPen, pts);

                    pts[0] = new PointF(pts[0].X, by);
                    pts[pts.Length - 1] = new PointF(pts[pts.Length - 1].X, by);

                    graphics.FillPolygon(_fill, pts);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The group's common PDI maximum, NaN until set. AddPlot reads it only when CommonScale is
        /// true.
        /// </summary>
        public double PlotMax
        {
            get
            {
                return _plotMax;
            }
            set
            {
                _plotMax = value;
            }
        }

        public double ActualPlotMax
        {
            get
            {
                return _actualPlotMax;
            }
            set
            {
                _actualPlotMax = value;
            }
        }

        /// <summary>
        /// Draws light grid lines: horizontal lines at the four interior fifths of the amplitude
        /// range, and vertical lines every 45°. Example: HF with max 10 gives a -10..10 range, with
        /// lines at -6, -2, 2 and 6, i.e. 20%–80% of the height.
        /// </summary>
        private void DrawScales(DrawArds args, double min, double max, float bx, Graphics g, bool digits, bool useNcls)
        {

            float sy_p = 0;

            double lMin = min;
            double lMax = max;
            if (!args.IsUhf)
            {
                // HF ranges are made symmetric and optionally scaled by Sens, the same way as in
                // SyncPrpd. The lines then fall at the same fractions as the a1..a4 labels.
                lMin = -max;
                lMax = max;
                if (useNcls)
                {
                    lMin *= args.Sens;
                    lMax *= args.Sens;
                }
            }
            double bounds = Math.Abs(lMax - lMin);

            if (bounds != 0)
            {
                for (double v = lMin; v < lMax; v += bounds / 5)
                {
                    if (v != lMin)
                    {
                        sy_p = (float)Scale(v, lMin, lMax, 0, bx);
                        g.DrawLine(new Pen(Brushes.LightGray, 1), 0, bx - sy_p, bx, bx - sy_p);
                    }
                }
            }
            for (double v = 0; v <= 360; v += 45)
            {
                float sx_p = (float)Scale(v, 0, 360, 0, bx);
                g.DrawLine(new Pen(Brushes.LightGray, 1), sx_p, bx, sx_p, 0);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Hover highlight is tomato, and it becomes transparent again on leave.
        /// </summary>
        private void Border_MouseEnter(object sender, MouseEventArgs e)
        {
            hoverBorder.BorderBrush = System.Windows.Media.Brushes.Tomato;
        }

        private void Border_MouseLeave(object sender, MouseEventArgs e)
        {
            hoverBorder.BorderBrush = System.Windows.Media.Brushes.Transparent;
        }

        /// <summary>
        /// Only the left button acts. Switching to a different channel clears the parent first, and
        /// the channel is then requested with false. Errors are shown in a message box titled with
        /// the window's title.
        /// </summary>
        private void selectionBorder_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ChangedButton != MouseButton.Left)
                {
                    return;
                }
                RuntimeChannel parent = this.FindVisualParent<RuntimeChannel>();

                if (parent != null)
                {
                    if (parent.LastChannel != Channel)
                    {
                        parent.Clear(false);
                    }

                    parent.OnChannelNeeded((int)Channel, false);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Always clears the parent, then requests this channel with true. Nothing happens outside
        /// a RuntimeChannel.
        /// </summary>
        private void add_Click(object sender, RoutedEventArgs e)
        {

            RuntimeChannel parent = this.FindVisualParent<RuntimeChannel>();

            if (parent != null)
            {
                parent.Clear(false);
                parent.OnChannelNeeded((int)Channel, true);
            }
        }

        public void Dispose()
        {
        }
    }
}
