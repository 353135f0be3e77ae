/*
 * Hosts a grid of SmallPrpd charts, one per channel key in a MonitorDataBuffer, and redraws them
 * every 1.5 seconds from a dispatcher timer, whenever the buffer is replaced and whenever
 * visibility changes. Draw rebuilds the chart set only when the buffer's channel keys differ from
 * the current charts, then sizes and draws each chart. Scale limits are shared within the HF group
 * and within the UHF group: fixed values from ScaleSettings when enabled, otherwise the widest
 * actual range among charts that opt into common scale. Min/max updates run under one lock, and
 * Dispose stops the timer and drops the charts.
 */
using JalvaRel.Data.IXVANOR;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace JalvaRel.Server.Diagnostic.Charts {
    /// <summary>
    /// Логика взаимодействия для SmallPrpdGroup.xaml
    /// </summary>
    public partial class SmallPrpdGroup : UserControl, IDisposable {
        /// <summary>
        /// Kept in ascending channel order; the same instances are the children of panel after a
        /// rebuild in Draw.
        /// </summary>
        private readonly List<SmallPrpd> _prpds = new List<SmallPrpd>();

        /// <summary>
        /// Raised only before timer-driven redraws, not when Draw is called from the Buffer setter
        /// or a visibility change.
        /// </summary>
        public event EventHandler BeforeRedrew;

        /// <summary>
        /// Defaults to false; each change pushes the flag into every chart and recomputes both
        /// value and plot scales.
        /// </summary>
        public static readonly DependencyProperty CommonScaleProperty =
        DependencyProperty.Register("CommonScale", typeof(bool), typeof(SmallPrpdGroup),
            new FrameworkPropertyMetadata(false, new PropertyChangedCallback(CommonScaleChanged)));

        private void _timer_Tick(object sender, EventArgs e) {
            this.BeforeRedrew?.Invoke(this, new EventArgs());
            this.Draw();
        }

        public SmallPrpdGroup() {
            this.InitializeComponent();
            // The timer starts here, so redraw ticks begin as soon as the control exists; Dispose
            // is what stops them.
            _timer.Tick += _timer_Tick;
            _timer.Start();
            this.IsVisibleChanged += OnIsVisibleChanged;
        }

        public bool CommonScale {
            get { return (bool)GetValue(CommonScaleProperty); }
            set { SetValue(CommonScaleProperty, value); }
        }

        private static void CommonScaleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var group = d as SmallPrpdGroup;
            if (group != null) {
                group.CommonScaleChanged();
            }
        }

        /// <summary>
        /// Sets the flag on the charts before recomputing, because SetScale and SetPlotScale only
        /// gather limits from charts whose CommonScale is true.
        /// </summary>
        internal void CommonScaleChanged() {
            try {
                foreach (var prpd in _prpds) {
                    prpd.CommonScale = CommonScale;
                }
                this.UpdateCommonScale();
                this.UpdatePlotCommonScale();
            }
            catch {
            }
        }

        public RuntimeScaleSettings ScaleSettings { get; set; }

        /// <summary>
        /// Reports whether the UHF or HF scale is fixed; false when no settings are set or reading
        /// them throws.
        /// </summary>
        public bool IsFixedOn(bool uhf) {
            try {
                if (this.ScaleSettings == null) {
                    return false;
                }
                ScaleSettings scaleSettings = uhf ? this.ScaleSettings.ScaleUhf : this.ScaleSettings.ScaleHf;
                return scaleSettings.IsEnabled;
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// With resetAll false only the measured ActualMin and ActualMax are cleared and the
        /// applied Min and Max stay; true clears both pairs.
        /// </summary>
        public void ResetMinMax(bool resetAll) {
            lock (_scaleLock) {
                foreach (var prpd in _prpds) {
                    if (resetAll) {
                        prpd.Min = null;
                        prpd.Max = null;
                    }
                    prpd.ActualMin = null;
                    prpd.ActualMax = null;
                }
            }
        }

        /// <summary>
        /// HF and UHF charts are scaled as two separate groups, each either from its fixed setting
        /// or from the shared actual range.
        /// </summary>
        public void UpdateCommonScale() {
            lock (_scaleLock) {
                try {
                    if (this.ScaleSettings != null && this.ScaleSettings.ScaleHf.IsEnabled) {
                        foreach (var prpd in _prpds.Where(i => !i.IsUhf)) {
                            prpd.Min = 0;
                            // The fixed HF value is divided by each chart's own SensHF, so charts
                            // with different sensitivity get different maxima, e.g. value 100 with
                            // SensHF 4 gives Max 25.
                            prpd.Max = this.ScaleSettings.ScaleHf.Value / prpd.SensHF;
                        }
                    }
                    else {
                        SetScale(_prpds.Where(i => !i.IsUhf));
                    }
                    if (this.ScaleSettings != null && this.ScaleSettings.ScaleUhf.IsEnabled) {
                        foreach (var prpd in _prpds.Where(i => i.IsUhf)) {
                            // A fixed UHF scale always starts at -75 and uses the setting value
                            // directly, without a sensitivity factor.
                            prpd.Min = -75;
                            prpd.Max = this.ScaleSettings.ScaleUhf.Value;
                        }
                    }
                    else {
                        SetScale(_prpds.Where(i => i.IsUhf));
                    }
                }
                catch {
                }
            }
        }

        /// <summary>
        /// Only charts in common-scale mode with a real ActualPlotMax take part and receive the
        /// largest one; the rest keep their PlotMax. E.g. values 3 and 7 set both to 7.
        /// </summary>
        private void SetPlotScale(IEnumerable<SmallPrpd> prpds) {
            var commonPrpds = prpds.Where(c => c.CommonScale && !double.IsNaN(c.ActualPlotMax));
            if (commonPrpds.Any()) {
                var max = commonPrpds.Max(p => p.ActualPlotMax);
                foreach (var plotMax in commonPrpds) {
                    plotMax.PlotMax = max;
                }
            }
        }

        /// <summary>
        /// Runs the UHF and HF groups separately so the two kinds never share a plot maximum.
        /// </summary>
        public void UpdatePlotCommonScale() {
            lock (_scaleLock) {
                try {
                    this.SetPlotScale(_prpds.Where(i => i.IsUhf));
                    this.SetPlotScale(_prpds.Where(i => !i.IsUhf));
                }
                catch {
                }
            }
        }

        /// <summary>
        /// Takes the lowest ActualMin and highest ActualMax among common-scale charts in the group,
        /// e.g. minima -3 and -1 give Min -3.
        /// </summary>
        private static void SetScale(IEnumerable<SmallPrpd> prpds) {
            if (!prpds.Any()) {
                return;
            }
            double? min = null;
            double? max = null;
            var minPrpds = prpds.Where(c => c.CommonScale && c.ActualMin != null).ToArray();
            var maxPrpds = prpds.Where(c => c.CommonScale && c.ActualMax != null).ToArray();

            if (minPrpds.Length > 0) {
                min = minPrpds.Min(c => c.ActualMin.Value);
            }
            if (maxPrpds.Length > 0) {
                max = maxPrpds.Max(c => c.ActualMax.Value);
            }
            // Every chart in the group, common-scale or not, receives the result; when no chart
            // had a value, Min or Max becomes null.
            foreach (var prpd in prpds) {
                prpd.Min = min;
                prpd.Max = max;
            }
        }

        public Dictionary<int, string> ChannelNames { get; set; }
        /// <summary>
        /// uint.MaxValue is the initial value, so no chart is selected unless a channel actually
        /// has that number.
        /// </summary>
        private uint _selectedChannel = uint.MaxValue;
        public uint SelectedChannel {
            get {
                return _selectedChannel;
            }
            set {
                // Setting the same channel again skips the loop over the charts.
                if (_selectedChannel == value) {
                    return;
                }
                _selectedChannel = value;
                this.SelectPrpd();
            }
        }

        /// <summary>
        /// Keeps exactly the chart whose Channel equals the selection marked; all others are
        /// cleared.
        /// </summary>
        private void SelectPrpd() {
            foreach (var prpd in _prpds) {
                if (prpd.Channel == _selectedChannel) {
                    prpd.IsSelected = true;
                }
                else {
                    prpd.IsSelected = false;
                }
            }
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
            // Covers the case where ticks arrived while hidden, since Draw returns early while the
            // control is not visible.
            this.Draw();
        }

        private MonitorDataBuffer _buffer;
        private DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        /// <summary>
        /// Guards the Min, Max, ActualMin and ActualMax updates done by ResetMinMax,
        /// UpdateCommonScale and UpdatePlotCommonScale.
        /// </summary>
        private readonly object _scaleLock = new object();

        public MonitorDataBuffer Buffer {
            get {
                return _buffer;
            }
            set {
                // Assigning a buffer draws at once; assigning null removes every chart.
                _buffer = value;
                this.Draw();
            }
        }

        public void Draw() {
            try {
                // A null buffer clears the charts even while the control is hidden, before the
                // visibility check below.
                if (_buffer == null) {
                    _prpds.Clear();
                    panel.Children.Clear();
                }
                else {
                    if (!this.IsVisible) {
                        return;
                    }
                    // Compares sorted channel keys with the sorted channels of the current charts,
                    // so the grid is rebuilt only when the set of channels changes, not on every
                    // tick.
                    if (!_buffer.Items.Select(i => i.Key).OrderBy(i => i).SequenceEqual(_prpds.Select(i => i.Channel).OrderBy(i => i))) {
                        // Old charts are detached from this group before they are dropped.
                        foreach (var prpdControl in _prpds) {
                            prpdControl.PrpdGroup = null;
                        }
                        _prpds.Clear();
                        panel.Children.Clear();
                        // New charts are created in ascending key order, which fixes their grid
                        // position in SetPrpdPlacement.
                        foreach (var item in _buffer.Items.OrderBy(i => i.Key)) {
                            _prpds.Add(new SmallPrpd { ChannelNames = this.ChannelNames, Margin = new Thickness(1.5), PrpdGroup = this, Channel = item.Key, IsUhf = item.Value.IsUhf });
                        }
                        int count = (int)Math.Round(_prpds.Count / 2.0, 0);
                        for (int i = 0; i < count; i += 1) {
                            panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                        }
                        this.SetPrpdPlacement();
                        foreach (var prpd in _prpds) {
                            panel.Children.Add(prpd);
                        }
                        // Reapplies the current selection and common-scale state to the freshly
                        // created charts.
                        this.SelectPrpd();
                        this.CommonScaleChanged();
                    }

                    // Group size is captured once and used below to estimate chart sizes before
                    // layout has run.
                    int bufferCount = _buffer.Items.Count;
                    double width = this.ActualWidth;
                    double height = this.ActualHeight;

                    foreach (var item in _buffer.Items) {
                        var prpd = _prpds.FirstOrDefault(c => c.Channel == item.Key);
                        if (prpd == null) {
                            continue;
                        }
                        // A chart still busy with an earlier draw is skipped this pass and picked
                        // up by a later one.
                        if (prpd.IsProcessing) {
                            continue;
                        }

                        // Read from the application settings on every pass, so a change takes
                        // effect at the next redraw.
                        prpd.IsAmplitudeInNc = Tools.Properties.Settings.Default.ConvertVToNC;

                        if (item.Value.Count > 0) {
                            prpd.MeasurementType = item.Value.GetMeasurementType();
                        }

                        double prpdWidth = prpd.ActualWidth;
                        double prpdHeight = prpd.ActualHeight;

                        // Charts not yet laid out report zero size; the fallback mirrors
                        // SetPrpdPlacement, e.g. four channels each get half the width and half
                        // the height.
                        if (prpdWidth == 0 || prpdHeight == 0) {
                            switch (bufferCount) {
                                case 1:
                                case 2:
                                    prpdWidth = width;
                                    prpdHeight = height / 2;
                                    break;
                                case 3:
                                    prpdWidth = width;
                                    prpdHeight = height / 3;
                                    break;
                                case 4:
                                    prpdWidth = width / 2;
                                    prpdHeight = height / 2;
                                    break;
                                default:
                                    prpdHeight = height / 3;
                                    prpdWidth = width / 2;
                                    break;
                            }
                        }

                        // Text is shown only when a chart is wider than 128 pixels.
                        prpd.TextVisible = prpdWidth > 128;
                        // The average of width and height, clamped to 135..600: 800x400 gives 600,
                        // 200x50 gives 125 and so 135.
                        int drawSize = (int)Math.Min(Math.Max((prpdWidth + prpdHeight) / 2.0, 135), 600);
                        // Takes the entry with the highest key; drawing happens only if that entry
                        // is not null and the channel holds data.
                        var data = item.Value.OrderBy(e => e.Key).Select(e => e.Value).LastOrDefault();
                        if (data != null && item.Value.Count > 0) {
                            prpd.Draw(_buffer, drawSize, (int)prpdHeight);
                        }
                    }
                }
            }
            catch {
            }
        }

        /// <summary>
        /// Fills rows first, two columns wide from four charts on; a single chart gets the top of
        /// two rows, so it fills half the height.
        /// </summary>
        private void SetPrpdPlacement() {
            panel.RowDefinitions.Clear();
            panel.ColumnDefinitions.Clear();
            // Counts above six match no case and get no row or column definitions.
            switch (_prpds.Count) {
                case 1:
                    panel.RowDefinitions.Add(new RowDefinition());
                    panel.RowDefinitions.Add(new RowDefinition());

                    Grid.SetRow(_prpds[0], 0);
                    break;
                case 2:
                    panel.RowDefinitions.Add(new RowDefinition());
                    panel.RowDefinitions.Add(new RowDefinition());

                    Grid.SetRow(_prpds[0], 0);
                    Grid.SetRow(_prpds[1], 1);
                    break;
                case 3:
                    panel.RowDefinitions.Add(new RowDefinition());
                    panel.RowDefinitions.Add(new RowDefinition());
                    panel.RowDefinitions.Add(new RowDefinition());

                    Grid.SetRow(_prpds[0], 0);
                    Grid.SetRow(_prpds[1], 1);
                    Grid.SetRow(_prpds[2], 2);
                    break;
                // Four charts form a 2x2 grid in reading order.
                case 4:
                    panel.RowDefinitions.Add(new RowDefinition());
                    panel.RowDefinitions.Add(new RowDefinition());
                    panel.ColumnDefinitions.Add(new ColumnDefinition());
                    panel.ColumnDefinitions.Add(new ColumnDefinition());

                    Grid.SetRow(_prpds[0], 0);
                    Grid.SetColumn(_prpds[0], 0);

                    Grid.SetRow(_prpds[1], 0);
                    Grid.SetColumn(_prpds[1], 1);

                    Grid.SetRow(_prpds[2], 1);
                    Grid.SetColumn(_prpds[2], 0);

                    Grid.SetRow(_prpds[3], 1);
                    Grid.SetColumn(_prpds[3], 1);
                    break;
                // Five charts use three rows of two; the last row holds one chart in the left
                // column.
                case 5:
                    panel.RowDefinitions.Add(new RowDefinition());
                    panel.RowDefinitions.Add(new RowDefinition());
                    panel.RowDefinitions.Add(new RowDefinition());
                    panel.ColumnDefinitions.Add(new ColumnDefinition());
                    panel.ColumnDefinitions.Add(new ColumnDefinition());

                    Grid.SetRow(_prpds[0], 0);
                    Grid.SetColumn(_prpds[0], 0);

                    Grid.SetRow(_prpds[1], 0);
                    Grid.SetColumn(_prpds[1], 1);

                    Grid.SetRow(_prpds[2], 1);
                    Grid.SetColumn(_prpds[2], 0);

                    Grid.SetRow(_prpds[3], 1);
                    Grid.SetColumn(_prpds[3], 1);

                    Grid.SetRow(_prpds[4], 2);
                    Grid.SetColumn(_prpds[4], 0);
                    break;
                // Six charts fill a full three-by-two grid in reading order.
                case 6:
                    panel.RowDefinitions.Add(new RowDefinition());
                    panel.RowDefinitions.Add(new RowDefinition());
                    panel.RowDefinitions.Add(new RowDefinition());
                    panel.ColumnDefinitions.Add(new ColumnDefinition());
                    panel.ColumnDefinitions.Add(new ColumnDefinition());

                    Grid.SetRow(_prpds[0], 0);
                    Grid.SetColumn(_prpds[0], 0);

                    Grid.SetRow(_prpds[1], 0);
                    Grid.SetColumn(_prpds[1], 1);

                    Grid.SetRow(_prpds[2], 1);
                    Grid.SetColumn(_prpds[2], 0);

                    Grid.SetRow(_prpds[3], 1);
                    Grid.SetColumn(_prpds[3], 1);

                    Grid.SetRow(_prpds[4], 2);
                    Grid.SetColumn(_prpds[4], 0);


                    Grid.SetRow(_prpds[5], 2);
                    Grid.SetColumn(_prpds[5], 1);
                    break;
            }
        }

        public void Dispose() {
            try {
                // Unsubscribing and stopping the timer ends the periodic redraws before the charts
                // are dropped.
                _timer.Tick -= _timer_Tick;
                _timer.Stop();
                this._prpds.Clear();
                this.panel.Children.Clear();
            }
            catch {
            }
        }
    }
}
