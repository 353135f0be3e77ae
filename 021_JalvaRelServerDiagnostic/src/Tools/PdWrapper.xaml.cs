/*
 * Shows one pulse set (IPdDevice<IComplexPulse>) in a tab control with several views: pdControl,
 * averagedPrpd, pd3d, pdcloud, pdExpertControl, an optional cable control, and fly-map, level and
 * multi-waveform tabs. AppendPulses is the entry point. It loads scale settings, decides from the
 * device's PdDisplaySettings which tabs are visible, stores the data, then calls Draw. Draw
 * rebinds only the view behind the selected tab, and only while that view's _resetData flag is
 * set. Shift edits and scale-setting edits are debounced by two DispatcherTimers before redrawing,
 * and Redraw applies the phase shift to every pulse and matrix entry. Option checkboxes write
 * straight into Settings.Default, and changes the host must persist go out through SaveNeeded as
 * key/value pairs.
 */
using JalvaRel.Data;
using JalvaRel.Data.PdDisplay;
using JalvaRel.Data.PdFilter;
using JalvaRel.Data.ViewModels;
using JalvaRel.Server.Diagnostic.Charts;
using JalvaRel.Server.Diagnostic.Tools.C3D;
using JalvaRel.Server.Diagnostic.Tools.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using JalvaRel.Data.PdData;
using Action = System.Action;
using DataColumn = System.Data.DataColumn;
using DataTable = System.Data.DataTable;
using JalvaRel.CommonObjects;
using MessageBox = System.Windows.MessageBox;
using JalvaRel.Location;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Логика взаимодействия для PdWrapper.xaml
    /// </summary>
    public partial class PdWrapper : UserControl, IDisposable, INotifyPropertyChanged, IFeetbackControl, IComparable
    {
        /// <summary>
        /// Has the same parameter list as Draw.
        /// </summary>
        public delegate void SetDataInvoker(IPdDevice<IComplexPulse> pulses, DateTime savetime);

        /// <summary>
        /// Every filter from the collection, taken once per control. FilterWindow edits these
        /// instances and UseCustomFilters applies the checked ones, so edits last for the life of
        /// this control.
        /// </summary>
        IPDFilter[] _filters = PdFilterCollection.GetItems().ToArray();
        /// <summary>
        /// One stale flag per view. Setting a flag does nothing by itself: Draw rebinds that view
        /// only when its tab is current, then clears the flag. Views on other tabs stay stale until
        /// they are selected.
        /// </summary>
        private bool _resetDataPrpd = true;
        private bool _resetDataAvg = true;
        private bool _resetData3d = true;
        private bool _resetDatacloud = true;
        private bool _resetDataTF = true;
        /// <summary>
        /// True from the start, so Draw treats the pattern view as current until the first tab
        /// selection.
        /// </summary>
        private bool _usePrpd = true;
        /// <summary>
        /// Cleared by Disable3d and set again by AppendPulses. Draw skips the 3D branch while it is
        /// false, even if the 3D flag is set.
        /// </summary>
        private bool _is3dVisible = true;
        /// <summary>
        /// Debounce for Shift: every change restarts the 500 ms interval, so Redraw runs once, 500
        /// ms after the last edit. Draw also stops it, which cancels a pending tick.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer{Interval = TimeSpan.FromMilliseconds(500)};
        /// <summary>
        /// Debounce for scale-setting edits seen by Filter_PropertyChanged. Each edit restarts the
        /// 150 ms wait before ResetThreshold runs.
        /// </summary>
        private readonly DispatcherTimer _manualThresholdTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };

        private int _fixedPd = Settings.Default.VPd;

        /// <summary>
        /// Only holds the creation time until AppendPulses stores the measurement time.
        /// </summary>
        private DateTime _savetime = DateTime.Now;
        private Dictionary<int, string> _channelNames = new Dictionary<int, string>();
        /// <summary>
        /// False once Shift is edited. AppendPulses and SaveShift set it back to true.
        /// ForceSaveShift sends nothing while it is true.
        /// </summary>
        private bool _shiftSaved = true;

        /// <summary>
        /// Starts at -1, so the first selection of any real tab passes the repeat check in
        /// TabControl_SelectionChanged.
        /// </summary>
        private int _previousTabSelection = -1;
        /// <summary>
        /// Tab-mode flags written by TabControl_SelectionChanged. They choose which branch of Draw
        /// runs.
        /// </summary>
        private bool _useAvg;
        private bool _use3d;
        private bool _useCloud;
        private bool _useTf;
        private string _deviceType;
        private long? _deviceId;

        /// <summary>
        /// Any exception is swallowed, which leaves LocationDesigner.MetersText as it was.
        /// </summary>
        private static void SetMeterText()
        {
            try
            {
                LocationDesigner.MetersText = Properties.Resources.Meter;
            }
            catch
            {
            }
        }

        public PdWrapper()
        {
            // Runs first because every named element used below and in Init is created here.
            InitializeComponent();

            SetMeterText();
            _timer.Tick += _timer_Tick;
            _manualThresholdTimer.Tick += _manualThresholdTimer_Tick;
            Init();
            // Lets bindings inside these two elements resolve against properties of this control,
            // such as Force120Shift and the filter image visibilities.
            navigationPaneText.DataContext = this;
            pdExpertRoot.DataContext = this;
            flymapControl.ControlType = typeof(FlyMapControl);
            levelControl.ControlType = typeof(ACLevelsControl);
        }

        public DateTime Savetime
        {
            get { return _savetime; }
        }

        public bool IsPRPDSelectable
        {
            // Reports false when pdControl does not exist yet, and the setter then does nothing.
            get { return pdControl != null && pdControl.IsSelectable; }
            set { if (pdControl != null) pdControl.IsSelectable = value; }
        }

        public IEnumerable<PRPDControl> GetSelectedPrprd()
        {
            // Returns null rather than an empty sequence when pdControl is missing. Otherwise the
            // result is a lazy query, evaluated against the current selection each time it is
            // enumerated.
            if (pdControl == null) return null;
            return pdControl.Controls.OfType<PRPDControl>().Where(c => c.IsSelected);
        }

        public Dictionary<int, string> ChannelNames
        {
            get { return _channelNames; }
        }

        /// <summary>
        /// Stops itself, so a burst of edits produces one ResetThreshold call rather than one every
        /// 150 ms.
        /// </summary>
        private void _manualThresholdTimer_Tick(object sender, EventArgs e)
        {
            _manualThresholdTimer.Stop();
            ResetThreshold();
        }

        /// <summary>
        /// Ignores senders that are not ScaleSettings, and ignores Value changes on a disabled one.
        /// Any other property change, including toggling IsEnabled, restarts the 150 ms debounce.
        /// </summary>
        private void Filter_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var filter = sender as ScaleSettings;
            if (filter == null) return;
            if (!filter.IsEnabled && e.PropertyName == "Value")
                return;
            _manualThresholdTimer.Stop();
            _manualThresholdTimer.Start();
        }

        /// <summary>
        /// Marks all five views stale. Refresh then redraws only the current tab, and the others
        /// rebuild when selected. Exceptions are swallowed.
        /// </summary>
        void ResetThreshold()
        {
            try
            {
                _resetData3d = true;
                _resetDataPrpd = true;
                _resetDatacloud = true;
                _resetDataAvg = true;
                _resetDataTF = true;
                Refresh();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Detaches ScaleSettingsChanged from every view model before saving, so saving cannot
        /// trigger a redraw. Failures are swallowed.
        /// </summary>
        private void DisposeScaleSettings()
        {
            try
            {
                if (ScaleSettingsByType != null)
                    foreach (var settingsViewModel in ScaleSettingsByType)
                        settingsViewModel.PropertyChanged -= ScaleSettingsChanged;
                ScaleSettingsTools.Save(false);
            }
            catch
            {
            }
        }

        public bool CanSaveShift
        {
            get { return saveShift.Visibility == Visibility.Visible; }
            // Hidden rather than Collapsed, so the button keeps its layout space when it cannot be
            // used.
            set { saveShift.Visibility = value ? Visibility.Visible : Visibility.Hidden; }
        }

        uint[] _enabledChannels = null;
        /// <summary>
        /// Номера доступных каналов (актуально для форматов, отображающих конкретные каналы. Например - комбинированный формат)
        /// </summary>
        public uint[] EnabledChannels
        {
            get { return _enabledChannels; }
            // Clearing pdcloud.ItemsSource makes the reference check in Draw fail, so the next
            // stale cloud draw assigns the data again instead of only calling Reset.
            set { _enabledChannels = value;
                try
                {
                    pdcloud.ItemsSource = null;
                }
                catch
                {}
            }
        }

        /// <summary>
        /// Принудительно использовать список доступных каналов (EnabledChannels). Необходимо в случае отображения 
        /// многоволновых каналов в комбинированном режиме
        /// </summary>
        public bool ForceUseEnabledChannels { get; set; }
        
        public bool IsBusy
        {
            get { return indicator.IsBusy; }
            // Forwards to the busy indicator element.
            set { indicator.IsBusy = value; }
        }

        IPdDevice<IComplexPulse> _pulses;
        public IPdDevice<IComplexPulse> Pulses { get { return _pulses; } set { _pulses = value; } }

        /// <summary>
        /// Static, so the setting is shared by every PdWrapper. When true, AppendPulses reselects
        /// GlobalSelectionIndex, which carries the chosen tab from one measurement to the next.
        /// </summary>
        private static bool intermeasureSelection;
        public static bool IntermeasureSelection
        {
            get { return intermeasureSelection; }
            set { intermeasureSelection = value; }
        }

        /// <summary>
        /// Written on every tab selection by any instance, and read by AppendPulses and
        /// DisableAllButMatrix.
        /// </summary>
        private static int globalSelectionIndex;
        public static int GlobalSelectionIndex
        {
            get { return globalSelectionIndex; }
            set { globalSelectionIndex = value; }
        }

        #region Инициализация

        /// <summary>
        /// Copies persisted options into the checkboxes and into the expert control, so both start
        /// from the same settings.
        /// </summary>
        private void Init()
        {
            // настройки контроля PulsoGraf
            joinPd.IsChecked = Settings.Default.JoinPdDefects;
            showPdArea.IsChecked = Settings.Default.ShowPdArea;
            pdExpertControl.ShowPdArea = Settings.Default.ShowPdArea;
            pdExpertControl.JoinDefects = Settings.Default.JoinPdDefects;

            useGrid.IsChecked = Settings.Default.IsGrid;
            commonScale.IsChecked = Settings.Default.CommonScale;
            ncAmp.IsChecked = Settings.Default.ConvertVToNC;
            logScale.IsChecked = Settings.Default.PreferLogarithmicScale;
        }

        private double _shift;
        public double Shift
        {
            get { return _shift; }
            // Equal values are ignored. Any other value schedules Redraw through the 500 ms timer
            // and marks the shift as unsaved.
            set
            {
                if (_shift == value)
                    return;
                _shift = value;
                SetRedrawTimer();
                _shiftSaved = false;
            }
        }

        

        /// <summary>
        /// Moves the selection off the 3D tab before hiding it, so the selected tab is never a
        /// hidden one. It also stops Draw from feeding pd3d.
        /// </summary>
        private void Disable3d()
        {
            if (mainTab.SelectedItem == content3d) mainTab.SelectedItem = aphContent;
            content3d.Visibility = Visibility.Hidden;
            _is3dVisible = false;
        }

        private ICableControl _cableControl;
        public ICableControl CableControl { get { return _cableControl; } set { _cableControl = value; } }

        /// <summary>
        /// Shows every tab again, which undoes DisableAllButMatrix.
        /// </summary>
        private void CheckEnabled()
        {
            foreach (var content in mainTab.Items.OfType<TabItem>())
                if(content.Visibility != Visibility.Visible)
                    content.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Hides every tab except the averaged and expert tabs. It selects the expert tab if the
        /// shared GlobalSelectionIndex points at it, and the averaged tab otherwise.
        /// </summary>
        public void DisableAllButMatrix()
        {
            foreach (var content in mainTab.Items.OfType<TabItem>())
                if (content != averagedPrpdContent && content != expertContent)
                    content.Visibility = Visibility.Hidden;
            if (mainTab.Items.IndexOf(expertContent) == GlobalSelectionIndex)
                mainTab.SelectedValue = expertContent;
            else
                mainTab.SelectedValue = averagedPrpdContent;
        }

        /// <summary>
        /// Stores the matrixOnly flag of the last AppendPulses. If the previous load was
        /// matrix-only and the next is not, AppendPulses resets the shared index to 0 and shows all
        /// tabs again.
        /// </summary>
        public bool WasMatrix { get; set; }

        /// <summary>
        /// Clears IsManuallyDisabled on every channel. A null set is a no-op.
        /// </summary>
        private static void ManuallyEnableAll(IPdDevice<IComplexPulse> pulses)
        {
            if (pulses == null) return;
            foreach (var item in pulses)
            {
                item.IsManuallyDisabled = false;
            }
        }

        /// <summary>
        /// Marks every channel whose number is missing from EnabledChannels as manually disabled
        /// and clears the mark on listed ones. A null or empty list changes nothing. If no channel
        /// then reports IsEnabled, listed channels are switched on; if none of the listed numbers
        /// exists, every channel is un-disabled. Example: channels 0–2 with EnabledChannels {1}
        /// leaves only channel 1 unmarked.
        /// </summary>
        private void ManuallyDisableChannels(IPdDevice<IComplexPulse> pulses)
        {
            if (pulses == null || EnabledChannels == null || EnabledChannels.Length == 0)
                return;
            foreach (var item in pulses)
            {
                if (EnabledChannels.Contains((uint)item.Number))
                    item.IsManuallyDisabled = false;
                else
                    item.IsManuallyDisabled = true;
            }
            if (!pulses.Any(c => c.IsEnabled))
            {
                var enabledChannelExists = false;
                foreach (var item in pulses)
                {
                    if (EnabledChannels.Contains((uint)item.Number))
                    {
                        item.IsEnabled = true;
                        enabledChannelExists = true;
                    }
                }
                if (!enabledChannelExists)
                    ManuallyEnableAll(pulses);
            }
        }

        /// <summary>
        /// True sets Visible. False sets Hidden, but an element that is already Collapsed stays
        /// Collapsed. The property is written only when it changes.
        /// </summary>
        private void SetIsVisible(FrameworkElement element, bool value)
        {
            if (value)
            {
                if (element.Visibility != Visibility.Visible)
                    element.Visibility = Visibility.Visible;
            }
            else
            {
                if (element.Visibility != Visibility.Collapsed)
                    element.Visibility = Visibility.Hidden;
            }
        }

        public bool IsCombined { get; private set; }

        /// <summary>
        /// Common gets the single-control variant. Every other type gets the group variant.
        /// </summary>
        private static ICableControl GetCableControl(RfmControlType type)
        {
            switch (type)
            {
                case RfmControlType.Common:
                    return new CableControlRfm();
                default:
                    return new CableControlRfmGroup();
            }
        }

        private PdDisplaySettings CurrentDisplaySettings { get; set; }

        /// <summary>
        /// Rebuilt by each AppendPulses and bound to fixedScaleList. Every item's PropertyChanged
        /// triggers an immediate Redraw(true).
        /// </summary>
        public List<ScaleSettingsViewModel> ScaleSettingsByType { get; private set; }

        /// <summary>
        /// The form 023's browsers call: no device id, no channel names, one measurement on its own.
        /// </summary>
        public void AppendPulses(IPdDevice<IComplexPulse> pulses, DateTime savetime, string deviceType)
        {
            // Passes an empty dictionary rather than null, so the channelNames != null branches
            // replace the current names with an empty set.
            AppendPulses(pulses, savetime, deviceType, null, new Dictionary<int, string>(), false);
        }

        /// <summary>
        /// Reconfigures the whole control for a new measurement. Order matters: _pulses is cleared
        /// early and only assigned near the end, so handlers fired while visibility and checkboxes
        /// change find no data. Tab visibility is then fixed, state stored, filters applied, the
        /// current tab drawn and diagnosis run. forceDisableControl3d and matrixOnly hide the 3D
        /// tab; matrixOnly also drops the cable tab and shows only matrix-based views.
        /// </summary>
        public void AppendPulses(IPdDevice<IComplexPulse> pulses, DateTime savetime,
        string deviceType, long? deviceId, Dictionary<int, string> channelNames, bool isCombined, 
        bool forceDisableControl3d = false, List<DistObject> distObjects = null, bool matrixOnly = false)
        {
            // Detaches from the previous view models first, so the old list stops triggering
            // redraws once the new list replaces it.
            if (ScaleSettingsByType != null)
                foreach (var settingsViewModel in ScaleSettingsByType)
                    settingsViewModel.PropertyChanged -= ScaleSettingsChanged;
            ScaleSettingsTools.Load();
            ScaleSettingsByType = ScaleSettingsTools.Select(pulses);
            CurrentDisplaySettings = PdDisplaySettingsManager.GetSettings(deviceType);
            fixedScaleList.ItemsSource = ScaleSettingsByType;
            if (ScaleSettingsByType != null)
                foreach (var settingsViewModel in ScaleSettingsByType)
                    settingsViewModel.PropertyChanged += ScaleSettingsChanged;
            IsCombined = isCombined;
            // Runs on the previous data set before it is replaced, clearing the manual channel
            // marks this control put on it.
            ManuallyEnableAll(_pulses);
            if (WasMatrix && !matrixOnly)
            {
                GlobalSelectionIndex = 0;
                CheckEnabled();
            }
            if (pulses != null && pulses.Attributes.PreferLogarithmicScale)
                logScale.Visibility = Visibility.Visible;
            else logScale.Visibility = Visibility.Hidden;
            WasMatrix = matrixOnly;
            CommonValues.Current.Reset();
            // Refresh, Redraw and UseCustomFilters all return early while this is null, so the
            // setup steps below do not draw half-configured data.
            _pulses = null;
            _is3dVisible = true;
            // The handlers are detached while IsChecked is restored from settings. This stops the
            // restore from running customFilter_Checked and filtering mid-setup; they are
            // reattached immediately after.
            customFilter.Checked -= customFilter_Checked;
            customFilter.Unchecked -= customFilter_Checked;
            customFilter.IsChecked = Settings.Default.UseCustomFilters;
            deviceFilter.IsChecked = !Settings.Default.UseCustomFilters;
            customFilter.Checked += customFilter_Checked;
            customFilter.Unchecked += customFilter_Checked;
            if (channelNames != null)
            {
                pdControl.ChannelNames = channelNames;
                pd3d.ChannelNames = channelNames;
            }
            _resetDataAvg = true;
            _resetDataPrpd = true;
            _resetData3d = true;
            _resetDatacloud = true;
            _resetDataTF = true;
            

            // The averaged tab appears only if some enabled matrix entry has a positive length.
            // Its header shows the longest entry length, or the total length when that is larger
            // and not NaN. Example: lengths 60 and 120 with total 300 give a header ending
            // "00:05:00".
            if (pulses != null && pulses.Matrix != null && pulses.Matrix.Any(i => i.IsEnabled && i.MeasurementLenght > 0))
            {
                averagedPrpd.ChannelNames = channelNames;
                averagedPrpdContent.Visibility = Visibility.Visible;
                var avgLength = pulses.Matrix.Max(i => i.MeasurementLenght);
                if (!double.IsNaN(pulses.Matrix.TotalMeasurementLength) && pulses.Matrix.TotalMeasurementLength > avgLength)
                    avgLength = pulses.Matrix.TotalMeasurementLength;
                averagedPrpdContent.Header = string.Format("{0} {1}", Properties.Resources.AvgPRPD,
                    TimeSpan.FromSeconds(avgLength));

            }
            else
                averagedPrpdContent.Visibility = Visibility.Hidden;

            SetIsVisible(pdh, CurrentDisplaySettings.ContainsPulses);
            SetIsVisible(pointSizeSelection, CurrentDisplaySettings.ContainsPulses);
            SetIsVisible(showMeasurementSettings, CurrentDisplaySettings.CanShowReferencedSettings);
            // The filter controls need a display that allows custom filters and a pulse set that
            // is not marked acoustic.
            SetIsVisible(filterSettingsRoot, 
                CurrentDisplaySettings.CanUseCustomFilters && !pulses.Attributes.IsAcousticPrpd);
            SetIsVisible(sens, pulses!=null && pulses.Any(p=>p.IsEnabled && p.IsHF));
            // The channel list is applied only for displays that allow channel ranges, or when the
            // caller forces it.
            if (CurrentDisplaySettings.AllowChannelRange || ForceUseEnabledChannels)
                ManuallyDisableChannels(pulses);
            // The force-120 checkbox is offered only when no enabled channel carries its own
            // PdExpertForce120Shift value.
            SetIsVisible(force120ShiftCheckbox, !pulses.Any(c => c.IsEnabled && c.PdExpertForce120Shift != null));
            pdcloud.IsJoined = isCombined || forceDisableControl3d;
            pdcloud.IntermeasureSelection = IntermeasureSelection;
            pdcloud.Force120Shift = _force120Shift;
            // Without time-of-arrival data, and unless the set is acoustic, 3D is switched off.
            if (!CurrentDisplaySettings.IsTimeOfArrivalExists && !pulses.Attributes.IsAcousticPrpd)
                forceDisableControl3d = true;
            // This assignment replaces the earlier value of forceDisableControl3d: 3D then depends
            // only on whether any channel holds at least one pulse. The pattern and cloud tabs
            // follow the same test.
            if (CurrentDisplaySettings.IgnoreEmptyPrpd)
            {
                var hasPulses = pulses.SelectMany(p => p).Any();
                forceDisableControl3d = !hasPulses;
                SetIsVisible(aphContent, hasPulses);
                SetIsVisible(cloudContent, hasPulses && CurrentDisplaySettings.IsFrequencyExists);
            }
            else
            {
                if(!matrixOnly)
                    SetIsVisible(aphContent, true);
                SetIsVisible(cloudContent, CurrentDisplaySettings.IsFrequencyExists && !(pulses.Attributes.IsAcousticPrpd || matrixOnly));
            }
            
            // && binds tighter than ||. The cable tab is wanted either when waveform data exists,
            // a reflectogram is needed and the set is not acoustic, or when a separate
            // reflectogram is needed and some enabled channel has one.
            if ((pulses.Waveform != null && pulses.Waveform.Source != null && pulses.Waveform.Source.Length > 0 && pulses.Waveform.PulseFormCount > 0
                || pulses.WaveformsLoaded)
               && CurrentDisplaySettings.ReflectogramNeeded && !pulses.Attributes.IsAcousticPrpd
               || CurrentDisplaySettings.SeparateReflectogramNeeded &&
                  pulses.Any(c => c.IsEnabled && c.Reflectogram != null))
            {
                // A control of the wrong type is disposed. The chain below then creates one of the
                // type now required.
                if (_cableControl != null && _cableControl.RfmControlType != CurrentDisplaySettings.ReflectogramType)
                    DisposeCableControl();
                // The cable view is kept only for non-combined, non-matrix data with at least one
                // enabled HF channel. Every other case removes it.
                if (pulses == null || !pulses.Where(c => c.IsHF).Any(c => c.IsEnabled))
                    DisposeCableControl();
                else if (isCombined)
                    DisposeCableControl();
                else if (matrixOnly)
                    DisposeCableControl();
                else
                {
                    if (_cableControl == null)
                    {
                        _cableControl = GetCableControl(CurrentDisplaySettings.ReflectogramType);
                        // Phase edits made in the cable view go through the same handler as those
                        // from the other views.
                        var cphChanged = _cableControl as IChannelPhaseChanged;
                        if (cphChanged != null) 
                            cphChanged.ChannelPhaseChanged += pdControl_ChannelPhaseChanged;

                        mainTab.Items.Add(new TabItem
                        {
                            Header = Properties.Resources.CableTab,
                            Content = _cableControl
                        });
                    }
                    _cableControl.IsAmplitudeInNc = Settings.Default.ConvertVToNC;
                    _cableControl.DeviceId = deviceId;
                    _cableControl.LineSettings = distObjects;
                    _cableControl.ChannelNames = channelNames;
                    // Cleared first, so the following assignment is a change from null even when
                    // the same set is passed again.
                    _cableControl.AllData = null;
                    _cableControl.AllData = pulses;
                }
            }
            else
                DisposeCableControl();
            if (channelNames != null)
                _channelNames = channelNames;
            // 3D is hidden for combined data, matrix-only data or when forced. Otherwise the tab
            // is shown again.
            if (isCombined || forceDisableControl3d || matrixOnly)
                Disable3d();
            else
                content3d.Visibility = Visibility.Visible;

            pdExpertControl.Force120Shift = _force120Shift;
            // A missing device id reaches the expert control as 0.
            pdExpertControl.Init(pulses, savetime, deviceType, deviceId ?? 0, channelNames, matrixOnly);
            pdExpertControl.IsAllCalculated = false;

            // Written to the field, not the property, so loading neither starts the redraw timer
            // nor marks the shift unsaved.
            _shift = ComplexPulseTools.GetPhaseShift(pulses);
            _shiftSaved = true;
            // The device's own phase shift is shown beside the editor only when a custom shift
            // exists and differs from it.
            if (pulses.PhaseShiftCustom != null && pulses.PhaseShiftCustom.Value != pulses.PhaseShift)
                defaultShift.Visibility = Visibility.Visible;
            else 
                defaultShift.Visibility = Visibility.Hidden;
            defaultShift.Text = string.Format("({0})", pulses.PhaseShift);
            // SetBinding replaces the binding from the previous call. TwoWay with PropertyChanged
            // sends every keystroke to Shift, which debounces it.
            shiftUpDown.SetBinding(Xceed.Wpf.Toolkit.IntegerUpDown.TextProperty,new Binding("Shift")
            {
                Source = this,
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });

            _deviceType = deviceType;
            _deviceId = deviceId;
            _savetime = savetime;
            // The data becomes visible to event handlers only from here on.
            _pulses = pulses;
            pdControl.ChannelNames = _channelNames;
            pdcloud.ChannelNames = _channelNames;
            if (_deviceId != null) 
                pdcloud.DeviceId = (long) _deviceId;
            // Reapplies the saved custom filters to the new data. UseCustomFilters also calls
            // Redraw.
            if (Settings.Default.UseCustomFilters)
                UseCustomFilters(false);
            pdcloud.PdExpertResultProvider = pdExpertControl.Provider;
            // If the selected tab was hidden above, the first visible tab is selected instead.
            var content = mainTab.SelectedItem as FrameworkElement;
            if (content != null && content.Visibility != Visibility.Visible)
            {
                var element = mainTab.Items.OfType<FrameworkElement>().FirstOrDefault(e => e.Visibility == Visibility.Visible);
                if (element != null) mainTab.SelectedIndex = mainTab.Items.IndexOf(element); 
            }
            // Restores the tab chosen on a previous measurement. If that tab is hidden, the check
            // at the end of this method moves the selection again.
            if(intermeasureSelection)
                mainTab.SelectedIndex = GlobalSelectionIndex;
            Draw(pulses, _savetime);
            // Diagnosis runs when the expert control is shown, or when the shared index points at
            // the expert tab.
            if (pdExpertControl.IsVisible)
                DiagnosticBySelected(true);
            else
            {
                if (intermeasureSelection)
                    if (mainTab.Items.IndexOf(expertContent) == GlobalSelectionIndex)
                    {
                        DiagnosticBySelected(true);
                    }
            }
            // Queued at idle priority, so the two visibility getters read the filter panel state
            // after this method and layout have finished.
            Dispatcher.BeginInvoke(new System.Action(ResetFilterImageState), DispatcherPriority.ApplicationIdle);
            OnSaveNeeded(new FeetbackParamEventArgs(new KeyValuePair<string, string>("COMMONUPDATE", "COMMONUPDATE")));
            SetupAcBrowser(pulses, savetime, deviceType, deviceId, channelNames);
            // Last fallback: selects the first visible tab. The return only leaves the loop, since
            // nothing follows it.
            if (mainTab.SelectedItem is TabItem tabItem && !tabItem.IsVisible)
            {
                foreach (var tab in mainTab.Items.OfType<TabItem>())
                {
                    if (tab.IsVisible)
                    {
                        tab.IsSelected = true;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Builds one GroupControlModel per enabled matrix entry that has a FlyMap, pairing it with
        /// the enabled channel of the same number. Titles come from channelNames or from a 1-based
        /// channel label: channel 2 without a name becomes "&lt;Channel&gt; 3". An empty result
        /// hides both tabs but keeps their old models. Exceptions are swallowed, so a failure
        /// leaves the tabs as set so far.
        /// </summary>
        private void SetupAcBrowser(IPdDevice<IComplexPulse> pulses, DateTime savetime, string deviceType, long? deviceId, Dictionary<int, string> channelNames)
        {
            try
            {
                var pulsesFromMatrix = new List<GroupControlModel>();
                if(pulses?.Matrix != null)
                {
                    foreach (var matrix in pulses.Matrix.Where(m=>m.IsEnabled && m.FlyMap != null))
                    {
                        var groupModel = new GroupControlModel()
                        {
                            Channel = matrix.Channel,
                            Matrix = matrix,
                            Pulses = pulses.FirstOrDefault(p => p.IsEnabled && p.Number == matrix.Channel)
                        };
                        string chanelName = null;
                        if (channelNames == null || !channelNames.TryGetValue(matrix.Channel, out chanelName))
                            chanelName = string.Format("{0} {1}", Properties.Resources.Channel, matrix.Channel + 1);
                        groupModel.Title = chanelName;
                        pulsesFromMatrix.Add(groupModel);
                    }
                }
                if(pulsesFromMatrix.Count > 0)
                {
                    flymapControl.Model = pulsesFromMatrix;
                    levelControl.Model = pulsesFromMatrix;
                }
                SetIsVisible(flymapContent, pulsesFromMatrix.Count > 0);
                SetIsVisible(levelContent, pulsesFromMatrix.Count > 0);

                // The multi-waveform tab is shown only when some channel's reflectogram has a
                // SyncGroupId.
                if (pulses.Where(c => c.Reflectogram != null).Any(c => c.Reflectogram.SyncGroupId.HasValue))
                {
                    multiWaveformControl.DeviceId = deviceId;
                    multiWaveformControl.Time = savetime;
                    multiWaveformControl.Model = pulses;
                    SetIsVisible(multiWaveformContent, true);
                }
                else
                {
                    multiWaveformControl.Model = null;
                    SetIsVisible(multiWaveformContent, false);
                }
            }catch
            {}
        }

        /// <summary>
        /// Unlike Filter_PropertyChanged, this redraws immediately without the debounce.
        /// </summary>
        private void ScaleSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                Redraw(true);
            }
            catch { }
        }

        /// <summary>
        /// Removes the first tab whose content is a cable control, disposes it and detaches the
        /// phase handler. The field is always left null.
        /// </summary>
        private void DisposeCableControl()
        {
            if (_cableControl != null)
            {
                var content = mainTab.Items.OfType<TabItem>().FirstOrDefault(t => t.Content is ICableControl);
                if (content != null) mainTab.Items.Remove(content);
                _cableControl.Dispose();
                var cphChanged = _cableControl as IChannelPhaseChanged;
                if (cphChanged != null) 
                    cphChanged.ChannelPhaseChanged -= pdControl_ChannelPhaseChanged;
            }
            _cableControl = null;
        }

        /// <summary>
        /// refreshAll marks the expert results stale. Recalculation runs only while the expert tab
        /// is selected. Errors are shown in a message box titled after the owning window.
        /// </summary>
        public void DiagnosticBySelected(bool refreshAll)
        {
            try
            {
                if (refreshAll) pdExpertControl.IsAllCalculated = false;
                if (mainTab.SelectedValue == expertContent)
                    pdExpertControl.Recalculate();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Releases scale-setting handlers, the views and the static shape window shared through
        /// PRPDControl. Any exception stops the remaining steps and is swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                DisposeScaleSettings();
                if (averagedPrpd != null) averagedPrpd.Dispose();
                if (_cableControl != null) _cableControl.Dispose();
                _timer.Stop();
                pd3d.Dispose();
                pdControl.Dispose();
                if (PRPDControl.ShapeWindow != null && !PRPDControl.ShapeWindow.IsDisposed)
                {
                    PRPDControl.ShapeWindow.Close();
                    PRPDControl.ShapeWindow = null;
                }
            }
            catch
            {
            }
        }

        #endregion

        #region Методы

        /// <summary>
        /// Stops itself, so one debounced burst of Shift edits yields a single Redraw.
        /// </summary>
        private void _timer_Tick(object sender, EventArgs e)
        {
            _timer.Stop();
            Redraw(true);
        }

        /// <summary>
        /// Each pulse and matrix entry gets AdditionalShift = _shift − the set's own phase shift.
        /// Example: set shift 30 and Shift 45 give 15. All views are then marked stale, the current
        /// one redrawn, and the expert diagnosis rerun.
        /// </summary>
        private void Redraw( bool refreshAllPdExpert )
        {
            if (_pulses != null)
            {
                foreach (var pulse in _pulses.SelectMany(i => i)) pulse.AdditionalShift = (_shift - ComplexPulseTools.GetPhaseShift(_pulses));
                if (Pulses.Matrix != null)
                    foreach (var matrix in Pulses.Matrix)
                        matrix.AdditionalShift = (_shift - ComplexPulseTools.GetPhaseShift(_pulses));

                _resetDataAvg = true;
                _resetDataPrpd = true;
                _resetData3d = true;
                _resetDatacloud = true;
                _resetDataTF = true;
                Refresh();
                DiagnosticBySelected(refreshAllPdExpert);
            }
        }
        
        /// <summary>
        /// Updates only the view of the current tab, and only when it is stale. The averaged check
        /// is a separate if, so it can run alongside one of the pattern, 3D or cloud branches,
        /// which are mutually exclusive in that order. Exceptions are swallowed.
        /// </summary>
        public void Draw(IPdDevice<IComplexPulse> pulses, DateTime savetime)
        {
            try
            {
                if (pulses == null) return;

                if (pulses != null)
                {
                    if (_useAvg && _resetDataAvg)
                    {
                        averagedPrpd.IsAmplitudeInNc = Settings.Default.ConvertVToNC;
                        averagedPrpd.IsCommonScale = Settings.Default.CommonScale;
                        averagedPrpd.ItemsSource = null;
                        averagedPrpd.ItemsSource = pulses;
                        _resetDataAvg = false;
                    }
                    if(_usePrpd)
                    {
                        if (_resetDataPrpd)
                        {
                            // ItemsSource is cleared before the display options change and set
                            // again after, so the control rebinds with all options in place.
                            pdControl.ItemsSource = null;
                            pdControl.PreferLogarithmicScale = Settings.Default.PreferLogarithmicScale;
                            pdControl.IsAmplitudeInNc = Settings.Default.ConvertVToNC;
                            pdControl.IsFiltered = Settings.Default.ShowFilteredOnly;
                            pdControl.PointSize = Settings.Default.PointSize;
                            // The grid option draws the heat-map grid; otherwise the regular
                            // scatter is used.
                            pdControl.Mode = Settings.Default.IsGrid ? PRPDMode.Grid : PRPDMode.Regular;
                            pdControl.ItemsSource = pulses;
                            _resetDataPrpd = false;
                        }
                    }
                    else if (_use3d && _is3dVisible)
                    {
                        if (_resetData3d)
                        {
                            pd3d.ItemsSource = null;
                            pd3d.IsAmplitudeInNc = Settings.Default.ConvertVToNC;
                            pd3d.IsFiltered = Settings.Default.ShowFilteredOnly;
                            pd3d.ItemsSource = pulses;
                            _resetData3d = false;
                        }
                        else if(pd3d.IsFiltered != Settings.Default.ShowFilteredOnly)
                        {
                            pd3d.IsFiltered = Settings.Default.ShowFilteredOnly;
                        }
                    }
#region Облако точек 3D
                    else if (_useCloud)
                    {
                        // Filter and nC options are applied on every draw. The data rebinds only
                        // when stale: a new reference is assigned, and the same reference is Reset
                        // instead.
                        pdcloud.IsFiltered = Settings.Default.ShowFilteredOnly;
                        pdcloud.IsAmpInNc = Settings.Default.ConvertVToNC;
                        if (_resetDatacloud)
                        {
                            if(!ReferenceEquals(pdcloud.ItemsSource, _pulses))
                                pdcloud.ItemsSource = _pulses;
                            else
                                pdcloud.Reset();
                            _resetDatacloud = false;
                        }
                    }
#endregion

                    // Cancels any pending debounced Shift redraw, because a draw has just
                    // happened.
                    _timer.Stop();
                }
            }catch(Exception)
            {
            }
        }

        /// <summary>
        /// Обновление отображаемой информации.
        /// </summary>
        private void Refresh()
        {
            if (_pulses != null) Draw(_pulses, _savetime);
        }

        /// <summary>
        /// Stop then Start restarts the 500 ms interval from now.
        /// </summary>
        private void SetRedrawTimer()
        {
            _timer.Stop();
            _timer.Start();
        }

        /// <summary>
        /// Visible only while the filter panel is shown, filtering is on and device filters, not
        /// custom filters, are in use. This and FilterUserImgVisible are never both Visible.
        /// </summary>
        public Visibility FilterImgVisible
        {
            get { return (filterSettingsRoot.Visibility == Visibility.Visible && Settings.Default.ShowFilteredOnly &&
                  !Settings.Default.UseCustomFilters)
                         ? Visibility.Visible
                         : Visibility.Collapsed; }
        }

        public Visibility FilterUserImgVisible
        {
            get
            {
                return (filterSettingsRoot.Visibility == Visibility.Visible && Settings.Default.ShowFilteredOnly &&
                        Settings.Default.UseCustomFilters)
                           ? Visibility.Visible
                           : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Both values are computed from settings and element state, so listeners are told to
        /// reread them after any change.
        /// </summary>
        private void ResetFilterImageState()
        {
            OnPropertyChanged("FilterImgVisible");
            OnPropertyChanged("FilterUserImgVisible");
        }

        /// <summary>
        /// Persists the option, then redraws without invalidating all expert results. The group
        /// cable control is told separately because Draw never updates it.
        /// </summary>
        private void useFilter_Checked(object sender, RoutedEventArgs e)
        {
            Settings.Default.ShowFilteredOnly = useFilter.IsChecked.GetValueOrDefault();
            Redraw(false);
            ResetFilterImageState();
            RefreshPDExpertResult();

            if (CableControl is CableControlRfmGroup)
                ((CableControlRfmGroup) CableControl).HandleDataChanged();
        }

        /// <summary>
        /// Attached to both Checked and Unchecked, so it runs on either change. AppendPulses
        /// detaches it while restoring the saved state.
        /// </summary>
        private void customFilter_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                Settings.Default.UseCustomFilters = customFilter.IsChecked.GetValueOrDefault();
                UseCustomFilters(true);
                ResetFilterImageState();
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Recorded before the repeat check, so the shared index follows every selection
                // event.
                GlobalSelectionIndex = mainTab.SelectedIndex;
                if (_previousTabSelection == mainTab.SelectedIndex) return;
                _previousTabSelection = mainTab.SelectedIndex;
            if (mainTab.SelectedItem == aphContent)
            {
                _usePrpd = true;
                _use3d = false;
                _useCloud = false;
                _useTf = false;
                pdExpertControl.Visibility = Visibility.Hidden;
            }
            else if (mainTab.SelectedItem == averagedPrpdContent) {
                _usePrpd = false;
                _use3d = false;
                _useCloud = false;
                _useTf = false; 
                // _useAvg is only ever set here. Once the averaged tab has been opened, Draw keeps
                // rebinding it whenever its flag is set.
                _useAvg = true;
                pdExpertControl.Visibility = Visibility.Hidden;
            } else if (mainTab.SelectedItem == content3d)
            {
                _usePrpd = false;
                _use3d = true;
                _useCloud = false;
                _useTf = false;
                pdExpertControl.Visibility = Visibility.Hidden;
            }
            else if (mainTab.SelectedItem == cloudContent)
            {
                _usePrpd = false;
                _use3d = false;
                _useCloud = true;
                _useTf = false;
                pdExpertControl.Visibility = Visibility.Hidden;
            }
            else if (mainTab.SelectedItem == expertContent)
            {
                _usePrpd = false;
                _use3d = false;
                _useCloud = false;
                _useTf = false;
                pdExpertControl.Visibility = Visibility.Visible;
                // Runs the diagnosis without discarding results already calculated.
                DiagnosticBySelected(false);
            }
            else
            {
                // Any other tab, such as cable, fly map or levels, turns off the pattern, 3D and
                // cloud branches of Draw.
                _usePrpd = false;
                _use3d = false;
                _useCloud = false;
                _useTf = false;
            }
            Refresh();
            }
            catch { }
        }


        private void this_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs when the control is loaded and leaves the bar not maximized.
            bar.IsMaximized = false;
        }
        

        #endregion


        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        

        

        

        #region PointSize

        /// <summary>
        /// Takes the size from Settings.Default.PointSize, not from the event arguments, and sets
        /// it directly on pdControl. Refresh rebinds only if the view is already stale.
        /// </summary>
        private void symbolSize_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                if (pdControl != null)
                {
                    pdControl.PointSize = Settings.Default.PointSize;
                    Refresh();
                }
            }
            catch { }
        }


        private void useGrid_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                Settings.Default.IsGrid = useGrid.IsChecked.GetValueOrDefault();

                // The same mode goes to the pattern view and to the expert control's display.
                var prpdMode = useGrid.IsChecked.GetValueOrDefault() ? PRPDMode.Grid : PRPDMode.Regular;
                if (pdControl != null) pdControl.Mode = prpdMode;
                pdExpertControl.SetMode(prpdMode);
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region Common Scale

        /// <summary>
        /// The cloud view is not affected by the common-scale option.
        /// </summary>
        private void commonScale_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                Settings.Default.CommonScale = commonScale.IsChecked.GetValueOrDefault();
                if (pdControl != null) pdControl.IsCommonScale = Settings.Default.CommonScale;
                if (pd3d != null) pd3d.IsCommonScale = Settings.Default.CommonScale;
                if (averagedPrpd != null) averagedPrpd.IsCommonScale = Settings.Default.CommonScale;
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region nC

        /// <summary>
        /// Unlike common scale, nC is pushed to every view including the cloud and the cable
        /// control.
        /// </summary>
        private void ncAmp_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                Settings.Default.ConvertVToNC = ncAmp.IsChecked.GetValueOrDefault();
                if (pdControl != null) pdControl.IsAmplitudeInNc = Settings.Default.ConvertVToNC;
                if (pd3d != null) pd3d.IsAmplitudeInNc = Settings.Default.ConvertVToNC;
                if (averagedPrpd != null) averagedPrpd.IsAmplitudeInNc = Settings.Default.ConvertVToNC;
                pdcloud.IsAmpInNc = Settings.Default.ConvertVToNC;
                if (_cableControl != null) _cableControl.IsAmplitudeInNc = Settings.Default.ConvertVToNC;
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region Logarithmic

        private void logScale_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only pdControl uses the logarithmic option.
                Settings.Default.PreferLogarithmicScale = logScale.IsChecked.GetValueOrDefault();
                if (pdControl != null) pdControl.PreferLogarithmicScale = Settings.Default.PreferLogarithmicScale;
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        /// <summary>
        /// Changing defect joining invalidates every expert result. Recalculation happens only if
        /// the expert tab is selected.
        /// </summary>
        private void joinPd_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Настройки контроля PulsoGraf
                Settings.Default.JoinPdDefects = joinPd.IsChecked.GetValueOrDefault();
                if (pdExpertControl != null)
                {
                    pdExpertControl.JoinDefects = Settings.Default.JoinPdDefects;
                    if (pdExpertControl.IsAllCalculated) pdExpertControl.IsAllCalculated = false;
                    DiagnosticBySelected(false);
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void showPdArea_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                Settings.Default.ShowPdArea = showPdArea.IsChecked.GetValueOrDefault();
                if (pdExpertControl != null)
                {
                    pdExpertControl.ShowPdArea = Settings.Default.ShowPdArea;
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Passed to pdcloud and pdExpertControl in AppendPulses and RefreshPDExpertResult.
        /// </summary>
        bool _force120Shift = false;
        public bool Force120Shift
        {
            get { return _force120Shift; }
            set
            {
                if(value != _force120Shift)
                {
                    _force120Shift = value;
                }
                // Raised and followed by a refresh even when the value did not change.
                OnPropertyChanged("Force120Shift");
                RefreshPDExpertResult();
            }
        }

        /// <summary>
        /// Pushes the option to both consumers and invalidates expert results. The cloud is reset
        /// now if shown; otherwise it is flagged stale and rebuilt when next selected.
        /// </summary>
        private void RefreshPDExpertResult()
        {
            try
            {
                if(pdExpertControl != null)
                {
                    pdExpertControl.Force120Shift = _force120Shift;
                    pdcloud.Force120Shift = _force120Shift;
                    if (pdExpertControl.IsAllCalculated) pdExpertControl.IsAllCalculated = false;
                    DiagnosticBySelected(false);
                    if (_useCloud) pdcloud.Reset();
                    else _resetDatacloud = true;
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Once true, the persisted filter settings are no longer loaded into _filters, so dialog
        /// edits are not overwritten.
        /// </summary>
        private bool _isFiltersInitialized=false;
        private void filterSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // _pulses is dereferenced here. Errors, including a click before any data is
                // loaded, end in the message box below.
                var filterWindow = new FilterWindow(_filters, _pulses.MaxChannels, _channelNames) { Owner = Window.GetWindow(this) };
                if (filterWindow.ShowDialog()==true)
                {
                    // Marked initialized first, so UseCustomFilters keeps the dialog's edits
                    // instead of reloading saved settings.
                    _isFiltersInitialized = true;
                    UseCustomFilters(true);
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Does nothing, not even a redraw, without data or when the display lacks time-of-arrival.
        /// Custom mode loads saved settings once, unblocks every pulse, then applies each checked
        /// filter in array order, so their effects add up. Device mode hides the button and resets
        /// the filters. Both modes end in Redraw.
        /// </summary>
        private void UseCustomFilters(bool refreshAllPdExpert)
        {
            if (_pulses == null) return;
            if (CurrentDisplaySettings != null && !CurrentDisplaySettings.IsTimeOfArrivalExists) return;
            if (customFilter.IsChecked.GetValueOrDefault())
            {
                filterSettings.Visibility = Visibility.Visible;
                if(!_isFiltersInitialized && _pulses.MaxChannels>0)
                {
                    SaveFilterPackage.InitFilters(_filters, 
                        Settings.Default.FilterSettings, _pulses.MaxChannels);
                    _isFiltersInitialized = true;
                }
                ComplexPulseTools.UnBlockAllFilters(_pulses);
                foreach (IPDFilter filter in _filters.Where(f => f.IsChecked))
                {
                    filter.Filter(_pulses);
                }
            }
            else
            {
                filterSettings.Visibility = Visibility.Hidden;
                ComplexPulseTools.ResetFilters(_pulses);
            }
            Redraw(refreshAllPdExpert);
        }

        /// <summary>
        /// Keys sent through this event: COMMONUPDATE, sens, shift, shift_drop and showsettings.
        /// </summary>
        public event FeetbackParamEventHandler SaveNeeded;

        public void OnSaveNeeded(FeetbackParamEventArgs e)
        {
            if (SaveNeeded != null)
            {
                // Stamps this control as the sender when arguments are given. With no subscriber
                // nothing is sent.
                if (e != null) e.Sender = this;
                SaveNeeded(this, e);
            }
        }

        /// <summary>
        /// After the dialog is confirmed, channels whose SensDefault has a value are reported as
        /// "number=sens" joined by semicolons, in invariant culture. Example: channel 0 at 2.5 and
        /// channel 3 at 10 give "0=2.5;3=10". If none qualifies an empty string is sent. Then every
        /// view is redrawn.
        /// </summary>
        private void sens_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var sensitivityWindow = new SensitivityWindow(_pulses) { Owner = Window.GetWindow(this) };
                if (sensitivityWindow.ShowDialog() == true)
                {
                    var changedSens = _pulses.Where(p => p.SensDefault.HasValue);
                    if (SaveNeeded != null)
                    {
                        var sensString = string.Empty;
                        if (changedSens.Any())
                            sensString = string.Join(";", changedSens.Select(s => string.Format("{0}={1}", s.Number, 
                                s.Sens.ToString(CultureInfo.InvariantCulture))));
                        SaveNeeded(this, new FeetbackParamEventArgs(new KeyValuePair<string, string>("sens", sensString)));
                    }
                    _resetData3d = true;
                    _resetDataAvg = true;
                    _resetDataPrpd = true;
                    _resetDatacloud = true;
                    Redraw(true);
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void saveShift_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Without a subscriber nothing is sent and the shift stays marked unsaved.
                if (SaveNeeded == null) return;
                SaveShift();
            }
            catch
            {
            }

        }

        /// <summary>
        /// Compares whole parts: the casts truncate toward zero, so a set shift of 30.7 and Shift
        /// 30.2 both count as 30. Equal values send "shift_drop" and hide the default label;
        /// different values send "shift" and show it. Callers check for a SaveNeeded subscriber
        /// first.
        /// </summary>
        private void SaveShift()
        {
            if (_pulses != null && (int) _pulses.PhaseShift == (int) Shift)
            {
                SaveNeeded(this,
                    new FeetbackParamEventArgs(new KeyValuePair<string, string>("shift_drop",
                        ((int) Shift).ToString(CultureInfo.InvariantCulture))));
                defaultShift.Visibility = Visibility.Hidden;
            }
            else
            {
                defaultShift.Visibility = Visibility.Visible;
                SaveNeeded(this,
                    new FeetbackParamEventArgs(new KeyValuePair<string, string>("shift",
                        ((int) Shift).ToString(CultureInfo.InvariantCulture))));
            }
            _shiftSaved = true;
        }
        public void ForceSaveShift()
        {
            try
            {
                // Sends only when someone listens and the shift was edited since the last load or
                // save.
                if (SaveNeeded == null || _shiftSaved) return;
                SaveShift();
            }
            catch {}
        }

        public int CompareTo(object obj)
        {
            return 1;
        }

        private void showMeasurementSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Asks the host to show the measurement settings; the value is empty.
                SaveNeeded(this, new FeetbackParamEventArgs(new KeyValuePair<string, string>("showsettings", string.Empty)) { Sender = this });
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Marks stale every view except the one that raised the change. Changes from the expert
        /// control or the cable control mark all five views. The expert sender does not rerun
        /// diagnosis; every other sender reruns it with all results invalidated. An unknown sender
        /// marks nothing but still refreshes.
        /// </summary>
        private void pdControl_ChannelPhaseChanged(object sender, EventArgs e)
        {
            try
            {
                if (_pulses == null) return;
                var diagnose = true;
                if (sender == pdControl)
                {
                    _resetDataAvg = true;
                    _resetData3d = true;
                    _resetDatacloud = true;
                    _resetDataTF = true;
                }
                else if (sender == averagedPrpd)
                {
                    _resetDataPrpd = true;
                    _resetData3d = true;
                    _resetDatacloud = true;
                    _resetDataTF = true;
                }
                else if (sender == pd3d)
                {
                    _resetDataAvg = true;
                    _resetDataPrpd = true;
                    _resetDatacloud = true;
                    _resetDataTF = true;
                }
                else if (sender == pdcloud)
                {
                    _resetDataPrpd = true;
                    _resetDataAvg = true;
                    _resetData3d = true;
                }
                else if (sender == pdExpertControl)
                {
                    diagnose = false;
                    _resetDataPrpd = true;
                    _resetDataAvg = true;
                    _resetData3d = true;
                    _resetDatacloud = true;
                    _resetDataTF = true;
                }
                else if (sender == _cableControl)
                {
                    _resetDataPrpd = true;
                    _resetDataAvg = true;
                    _resetData3d = true;
                    _resetDatacloud = true;
                    _resetDataTF = true;
                }
                Refresh();
                if (diagnose) DiagnosticBySelected(true);
            }
            catch { }
        }

        private void pdh_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the dialog modally on the current data and channel names.
                new PDHWindow(_pulses, ChannelNames) {Owner = Window.GetWindow(this)}.ShowDialog();
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void TfContent_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Any change that makes tfContent Visible is turned straight back to Hidden, so that
            // tab never shows.
            if(tfContent.Visibility == Visibility.Visible) tfContent.Visibility = Visibility.Hidden;
        }
    }
}
