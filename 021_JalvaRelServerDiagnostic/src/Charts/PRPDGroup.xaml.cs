/*
 * Builds its views from ItemsSource each time Rebuild runs: on every ItemsSource assignment, and
 * on real changes of the amplitude-unit, common-scale or filter flags. Other display settings are
 * pushed into existing PRPDControls without a rebuild. Each view is subscribed for phase changes
 * when added and unsubscribed and disposed by Clear, and Dispose clears the views and the source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JalvaRel.Data;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// One PRPD view per enabled channel of a device, in a grid: PRPDControls of the pulses (only
    /// those that pass the filters when IsFiltered), PRPDControls of the channel matrices in
    /// Matrix mode when IsAveraged, or Channel3DAnimated views of the pulses when Is3D. A phase
    /// change in any view is raised as this group's ChannelPhaseChanged.
    /// </summary>
    public partial class PRPDGroup : UserControl, IDisposable
    {
        /// <summary>
        /// Guarded by a lock so Controls can copy it from another thread. The panel's children
        /// mirror it in the same order.
        /// </summary>
        private readonly List<FrameworkElement> _controls = new List<FrameworkElement>();
        private IPdDevice<IComplexPulse> _itemsSource;
        private bool _isFiltered;
        private bool _isAmplitudeInNc;
        private bool _isCommonScale;
        private bool _isSelectable;
        private double _pointSize = 2;
        private bool _preferLogarithmicScale;
        private PRPDMode _mode;

        public PRPDGroup()
        {
            InitializeComponent();
        }

        public event EventHandler ChannelPhaseChanged;

        /// <summary>
        /// Changing IsAveraged or Is3D does not rebuild. The new value is applied at the next
        /// rebuild, and Is3D wins over IsAveraged there.
        /// </summary>
        public bool IsAveraged { get; set; }

        public bool Is3D { get; set; }

        /// <summary>
        /// A copy of the views, so other threads may walk it.
        /// </summary>
        public IEnumerable<FrameworkElement> Controls
        {
            // ToArray runs inside the lock, so callers iterate a copy while Rebuild or Clear
            // change the list.
            get { lock (_controls) return _controls.ToArray(); }
        }

        public Dictionary<int, string> ChannelNames { get; set; }

        public bool IsAmplitudeInNc
        {
            get { return _isAmplitudeInNc; }
            set
            {
                // These three values are fixed into each view when CreateControl builds it, so a
                // real change needs a full rebuild. No rebuild happens without a source, because
                // there is nothing to build.
                if (_isAmplitudeInNc == value)
                    return;
                _isAmplitudeInNc = value;
                if (_itemsSource != null)
                    Rebuild();
            }
        }

        public bool IsCommonScale
        {
            get { return _isCommonScale; }
            set
            {
                if (_isCommonScale == value)
                    return;
                _isCommonScale = value;
                if (_itemsSource != null)
                    Rebuild();
            }
        }

        public bool IsFiltered
        {
            get { return _isFiltered; }
            set
            {
                if (_isFiltered == value)
                    return;
                _isFiltered = value;
                if (_itemsSource != null)
                    Rebuild();
            }
        }

        public bool IsSelectable
        {
            get { return _isSelectable; }
            set
            {
                _isSelectable = value;
                // Pushed into existing PRPDControls only, with no rebuild. Channel3DAnimated views
                // are skipped, and new views take the stored value.
                foreach (var control in Controls.OfType<PRPDControl>())
                    control.IsSelectable = value;
            }
        }

        public double PointSize
        {
            get { return _pointSize; }
            set
            {
                _pointSize = value;
                foreach (var control in Controls.OfType<PRPDControl>())
                    control.PointSize = value;
            }
        }

        public bool PreferLogarithmicScale
        {
            get { return _preferLogarithmicScale; }
            set
            {
                _preferLogarithmicScale = value;
                foreach (var control in Controls.OfType<PRPDControl>())
                    control.PreferLogarithmicScale = value;
            }
        }

        public PRPDMode Mode
        {
            get { return _mode; }
            set
            {
                _mode = value;
                // Matrix views keep PRPDMode.Matrix, so averaged views are not changed. The value
                // is still stored for pulse views built later.
                if (!IsAveraged)
                    foreach (var control in Controls.OfType<PRPDControl>())
                        control.Mode = value;
            }
        }

        public IPdDevice<IComplexPulse> ItemsSource
        {
            get { return _itemsSource; }
            set
            {
                _itemsSource = value;
                // Rebuilds even when the same device is assigned again, which also refreshes views
                // after its data changed.
                Rebuild();
            }
        }

        private void Rebuild()
        {
            Clear();
            if (_itemsSource == null)
                return;
            // Only enabled channels are shown, in ascending channel number.
            foreach (var channel in _itemsSource.Where(c => c.IsEnabled).OrderBy(c => c.Number))
            {
                var control = CreateControl(channel);
                // A null view means averaged mode found no usable matrix for the channel, so the
                // channel gets no cell.
                if (control == null)
                    continue;
                ((IChannelPhaseChanged)control).ChannelPhaseChanged += Control_ChannelPhaseChanged;
                lock (_controls)
                    _controls.Add(control);
                panel.Children.Add(control);
            }
            // Gives a near-square grid: 5 views give 3 columns, 9 views give 3 columns, and 0
            // views give 0.
            panel.Columns = (int)Math.Ceiling(Math.Sqrt(panel.Children.Count));
        }

        private FrameworkElement CreateControl(PdChannel<IComplexPulse> channel)
        {
            // Falls back to a one-based label, so channel Number 0 is shown as Channel 1.
            var text = ChannelNames != null && ChannelNames.TryGetValue(channel.Number, out var name)
                ? name : $"{Tools.Properties.Resources.Channel} {channel.Number + 1}";
            IEnumerable<IComplexPulse> pulses = channel;
            // The filtered list is built once per rebuild, so pulses arriving later are not shown
            // until the next rebuild.
            if (IsFiltered)
                pulses = channel.Where(p => p.CanUsePulse()).ToList();
            if (Is3D)
            {
                // Any channel that is not HF is flagged as UHF.
                return new Channel3DAnimated
                {
                    Text = text,
                    SourceChannel = channel,
                    IsUHf = !channel.IsHF,
                    IsAmplitudeInNc = IsAmplitudeInNc,
                    IsCommonScale = IsCommonScale,
                    ItemsSource = pulses,
                };
            }
            var prpd = new PRPDControl
            {
                Text = text,
                SourceChannel = channel,
                MeasurementType = channel.MeasurementType,
                IsUHf = !channel.IsHF,
                IsAmplitudeInNc = IsAmplitudeInNc,
                IsCommonScale = IsCommonScale,
                IsSelectable = _isSelectable,
                PointSize = _pointSize,
                PreferLogarithmicScale = _preferLogarithmicScale,
            };
            if (IsAveraged)
            {
                // Takes the first matrix for this channel number that is enabled and has a
                // positive measurement length.
                var matrix = _itemsSource.Matrix?.FirstOrDefault(m => m.Channel == channel.Number && m.IsEnabled && m.MeasurementLenght > 0);
                if (matrix == null)
                    return null;
                prpd.Mode = PRPDMode.Matrix;
                prpd.ItemsSource = matrix;
            }
            else
            {
                prpd.Mode = _mode;
                prpd.ItemsSource = pulses;
            }
            return prpd;
        }

        private void Control_ChannelPhaseChanged(object sender, EventArgs e)
        {
            // The group is the sender and the arguments are empty, so subscribers cannot tell
            // which channel changed.
            ChannelPhaseChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Clear()
        {
            // Walks the copy from Controls, and each view is cast to IChannelPhaseChanged, as it
            // was in Rebuild.
            foreach (var control in Controls)
            {
                ((IChannelPhaseChanged)control).ChannelPhaseChanged -= Control_ChannelPhaseChanged;
                (control as IDisposable)?.Dispose();
            }
            lock (_controls)
                _controls.Clear();
            panel.Children.Clear();
        }

        public void Dispose()
        {
            // Clearing the source first stops later flag changes from rebuilding views after
            // disposal.
            _itemsSource = null;
            Clear();
        }
    }
}
