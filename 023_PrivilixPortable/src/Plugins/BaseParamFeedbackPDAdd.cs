using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JalvaRel.Data;
using JalvaRel.Server.Diagnostic.Tools;
using Privilix.Portable.DataModel;
using Resources = Privilix.Portable.Properties.Resources;

namespace Privilix.Portable.Plugins
{
    /// <summary>
    /// Base of the PD device browsers (GIS-DM and its family, CDM, IDR-10, R2200, VMD-10, DIMLOC, AR700): a dataset
    /// of header block 0, pulse blocks (PulseBlockType), a source block (SourceBlockType) and a matrix block
    /// (MatrixBlockType) is decoded by the signal handler of its device type (DefaultHandlers) and shown in a
    /// PdWrapper; the values the user changes there (phase shift) are saved with the measurement's folder
    /// (IParameterFeedback), and further measurements can be joined into the view (IMeasurementAdd). The browsers that
    /// switch the channels shown (IChannelSwitchBrowser: CDM-6/15/30/45 and CDM-15/30/45 with theirs) take SwitchInfo and
    /// SwitchChannel from here.
    /// </summary>
    public abstract class BaseParamFeedbackPDAdd : BaseParameterFeedbackPD, IDeviceMeasureBrowser, IParameterFeedback, IMeasurementAdd
    {
        private IPdDevice<IComplexPulse> _shown;
        private MeasureInfo _shownMeasure;
        private readonly ChannelSwitchInfo _switchInfo = new ChannelSwitchInfo();

        /// <summary>
        /// Switched by Ctrl+F+D in the main window, which shows its state as "Locked".
        /// </summary>
        public static bool FakeData { get; set; }

        public abstract string DeviceType { get; }

        public virtual int PulseBlockType { get { return 1; } }

        public virtual int SourceBlockType { get { return 2; } }

        public virtual int MatrixBlockType { get { return 4; } }

        /// <summary>
        /// The PD actions; the device-specific ones (RFM base level, channel switch, folder join, logs, 3-D and
        /// transformer location, online and VLF tests, a folder shown as a group) are switched on by the browsers that
        /// have them.
        /// </summary>
        public virtual bool SupportsAction(DeviceAction action)
        {
            switch (action)
            {
                case DeviceAction.MSingle:
                case DeviceAction.MSeries:
                case DeviceAction.MOnline:
                case DeviceAction.CPDLocation:
                case DeviceAction.APDExport:
                case DeviceAction.Trend6ChannelPD:
                case DeviceAction.MeasureSplitDisplay:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Shows the measurement: the browser's own view (ShowOverride) or its PD data in a PdWrapper; a measurement
        /// without PD data gets an empty block. Returns whether anything was shown.
        /// </summary>
        public virtual bool Show(ContentControl parent, DeviceMeasurement measurement, DeviceFolder callerFolder)
        {
            if (measurement == null || !CanShowMeasurement(measurement))
            {
                AddVoidBlock(parent, null);
                return false;
            }
            if (ShowOverride(parent, measurement))
            {
                return true;
            }
            PdSettingsManager.Configure();
            PdSettingsManager.ConfigureEquipment(measurement.ParentFolder ?? callerFolder);
            var device = GetPdDevice(measurement);
            if (device == null)
            {
                AddVoidBlock(parent, null);
                return false;
            }
            var wrapper = parent.Content as PdWrapper;
            if (wrapper == null)
            {
                DisposeContent(parent);
                wrapper = new PdWrapper { CanSaveShift = true };
                parent.Content = wrapper;
            }
            ShowChannels(wrapper);
            wrapper.AppendPulses(device, measurement.Time, DeviceType, null, GetChannelNames(measurement.ParentFolder ?? callerFolder), false);
            _shown = device;
            return true;
        }

        /// <summary>
        /// The channels shown (at most six of those the measurement has), for a browser that switches them; the main
        /// window sets them for each measurement it shows.
        /// </summary>
        public ChannelSwitchInfo SwitchInfo
        {
            get { return _switchInfo; }
        }

        /// <summary>
        /// Moves the channels shown by the mode (or to the selection, see ChannelSwitchInfo.Switch) and redraws the PD
        /// view with them. False when the view holds no PD data, the measurement gave no channels or the channels shown
        /// did not change.
        /// </summary>
        public bool SwitchChannel(ContentControl parent, ChannelSelectionMode mode, uint[] selection)
        {
            var wrapper = parent.Content as PdWrapper;
            if (wrapper?.Pulses == null || SwitchInfo.AllowedChannels == null || !SwitchInfo.Switch(mode, selection))
                return false;
            ShowChannels(wrapper);
            wrapper.AppendPulses(wrapper.Pulses, wrapper.Savetime, DeviceType, null, wrapper.ChannelNames, wrapper.IsCombined, false, null, wrapper.WasMatrix);
            return true;
        }

        /// <summary>
        /// The PD view of a browser that switches channels shows SwitchInfo's enabled ones; of any other, every channel.
        /// </summary>
        protected void ShowChannels(PdWrapper wrapper)
        {
            var enabled = this is IChannelSwitchBrowser ? SwitchInfo.GetEnabledChannels() : null;
            wrapper.ForceUseEnabledChannels = enabled != null;
            wrapper.EnabledChannels = enabled;
        }

        /// <summary>
        /// A browser's own view of the measurement; false leaves it to the PD view.
        /// </summary>
        protected virtual bool ShowOverride(ContentControl parent, DeviceMeasurement measurement)
        {
            return false;
        }

        /// <summary>
        /// A measurement can be shown when it has its header block.
        /// </summary>
        protected virtual bool CanShowMeasurement(DeviceMeasurement measurement)
        {
            return measurement.Blocks.Any(b => b.Type == 0);
        }

        public virtual MeasureHeaderParameters ParseHeader(DeviceMeasurement measurement, DateTime time)
        {
            var result = new MeasureHeaderParameters();
            if (measurement.Blocks.Any(b => b.Type == 0))
                result.MeasureType = MeasureType.PD;
            else if (measurement.Blocks.Any(b => b.Type > ushort.MaxValue))
                result.MeasureType = MeasureType.Settings;
            return result;
        }

        /// <summary>
        /// The PD data (IPdDevice&lt;IComplexPulse&gt;) of the measurement; default for anything else.
        /// </summary>
        public virtual T GetData<T>(DeviceMeasurement measurement)
        {
            if (typeof(T) != typeof(IPdDevice<IComplexPulse>) || measurement == null)
                return default(T);
            return (T)(object)GetPdDevice(measurement);
        }

        /// <summary>
        /// Decodes a measurement with a header and pulse or matrix blocks (GetSignals); null for any other.
        /// </summary>
        protected IPdDevice<IComplexPulse> GetPdDevice(DeviceMeasurement measurement)
        {
            var header = measurement.Blocks.FirstOrDefault(b => b.Type == 0);
            var pulses = measurement.Blocks.Where(b => b.Type == PulseBlockType).Select(b => b.GetData()).ToList();
            var source = measurement.Blocks.FirstOrDefault(b => b.Type == SourceBlockType);
            var matrix = measurement.Blocks.Where(b => b.Type == MatrixBlockType).Select(b => b.GetData()).FirstOrDefault();
            if (header == null || (!ValidatePulseBlocks(pulses) && matrix == null))
                return null;
            return GetSignals(DeviceType, header.GetData(), pulses, null, source?.GetData(), matrix, measurement);
        }

        /// <summary>
        /// Decodes the blocks through the signal handler of the device type; the setup block (type above 65535) is
        /// taken from the measurement when the handler needs one, and the user's saved values are put back on the
        /// result. Null when the type has no handler or the blocks cannot be read.
        /// </summary>
        public virtual IPdDevice<IComplexPulse> GetSignals(string deviceType, byte[] header, List<byte[]> pdPulseBlockData, byte[] setup, byte[] sourceData, byte[] matrix, DeviceMeasurement measurement, List<SignalHandlerDataBlock> otherBlocks = null)
        {
            if (measurement != null)
            {
                if (otherBlocks == null)
                    otherBlocks = GetOtherBlocks(measurement);
                if (setup == null && DefaultHandlers.Items.SetupNeeded(deviceType))
                    setup = measurement.Blocks.FirstOrDefault(b => b.Type > ushort.MaxValue)?.GetData();
            }
            var device = DefaultHandlers.Items.GetSignals(deviceType, header, pdPulseBlockData, setup, sourceData, matrix, otherBlocks);
            if (device != null)
                ParseCustomBlock(device, measurement);
            return device;
        }

        /// <summary>
        /// The form of GetSignals for the datasets with pulses per second: pps is the source block, ppscontinuous the
        /// continuous (matrix) block; progress is told 1 when the data is decoded.
        /// </summary>
        public IPdDevice<IComplexPulse> GetSignals(string deviceType, byte[] header, List<byte[]> signals, byte[] pps = null, byte[] ppscontinuous = null, DeviceMeasurement measurement = null, IProgress<double> progress = null)
        {
            var device = GetSignals(deviceType, header, signals, null, pps, ppscontinuous, measurement);
            progress?.Report(1);
            return device;
        }

        /// <summary>
        /// The blocks besides header, pulses, source and matrix that the signal handler reads; none by default.
        /// </summary>
        protected virtual List<SignalHandlerDataBlock> GetOtherBlocks(DeviceMeasurement measurement)
        {
            return null;
        }

        public virtual bool ValidatePulseBlocks(IEnumerable<byte[]> items)
        {
            return items != null && items.Any();
        }

        /// <summary>
        /// A measurement without pulse and matrix blocks holds no PD data.
        /// </summary>
        public virtual bool IsEmpty(DeviceMeasurement measurement)
        {
            if (measurement == null)
                return true;
            return !ValidatePulseBlocks(measurement.Blocks.Where(b => b.Type == PulseBlockType).Select(b => b.GetData()))
                && !measurement.Blocks.Any(b => b.Type == MatrixBlockType);
        }

        /// <summary>
        /// The PD view stays and takes the new measurement when both are of types that trend together.
        /// </summary>
        public virtual bool CanBeReplaced(MeasureInfo oldInfo, MeasureInfo newInfo, DeviceFolder oldFolder, DeviceFolder newFolder, object content)
        {
            if (!(content is PdWrapper) || oldInfo == null || newInfo == null)
                return false;
            return MeasureTypesTrendCompatible(oldInfo.Type, newInfo.Type);
        }

        public virtual IDeviceSingleProgress GetSingleProgressHandler()
        {
            return null;
        }

        public virtual bool MeasureTypesTrendCompatible(MeasureType x, MeasureType y)
        {
            return x == y;
        }

        /// <summary>
        /// The groups of the parameter ids that the PD headers give: PD (PDI, Q02, in V, UHF PDI and Q02), trends
        /// and jumps, pulse count and TDR, and the environment (temperature, humidity).
        /// </summary>
        public virtual List<NamedParameterGroup> GetNamedParameterGroups()
        {
            return new List<NamedParameterGroup>
            {
                new NamedParameterGroup(Resources.IXVANOR_PD, 0, 1, 2, 100, 101) { IsExpanded = true, CheckSelected = true },
                new NamedParameterGroup(Resources.PDITrend, 500, 501, 600, 601, 700, 701, 1601) { IsExpanded = false },
                new NamedParameterGroup(Resources.IXVANOR_Env, 2001, 2002) { IsExpanded = false }
            };
        }

        /// <summary>
        /// The channels that the measurement's header marks enabled; null when it cannot be read.
        /// </summary>
        public virtual List<uint> GetActualEnabledChannels(MeasureInfo measurement)
        {
            try
            {
                var header = measurement.HeaderParameters ?? measurement.LoadHeaderParameters();
                return header?.EnabledChannels?.Select(c => (uint)c).ToList();
            }
            catch
            {
                return null;
            }
        }

        #region IMeasurementAdd

        public virtual bool CanAddMeasureType(MeasureType type)
        {
            switch (type)
            {
                case MeasureType.HF:
                case MeasureType.UHF:
                case MeasureType.HFUHF:
                case MeasureType.TDR:
                case MeasureType.HFTDR:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The view that measurements are added to.
        /// </summary>
        public Type CanAddTo { get { return typeof(PdWrapper); } }

        /// <summary>
        /// Shows the measurement in parent: join adds its PD data to the data shown (the view shows them combined),
        /// otherwise it replaces them; change tells that the view is kept for another measurement. The measurement is
        /// read on the calling thread and the view updated on parent's; delay true queues that update instead of
        /// waiting for it. The values the user saves in the view go to this measurement.
        /// </summary>
        public virtual void AddMeasurement(ContentControl parent, MeasureInfo measurement, bool change, bool join, bool? delay)
        {
            if (measurement == null)
                return;
            if (measurement.Attribute == MeasureAttribute.Runtime && this is IRuntimeBrowser runtime)
            {
                runtime.ShowRuntime(parent, measurement);
                return;
            }
            var data = DeviceMeasurement.Load(measurement);
            Action update = () =>
            {
                try
                {
                    var wrapper = parent.Content as PdWrapper;
                    var joined = join && wrapper != null ? _shown as PdChannelCollection<IComplexPulse> : null;
                    IPdDevice<IComplexPulse> added;
                    if (joined != null && (added = GetPdDevice(data)) != null)
                    {
                        joined.Join(added, false, true);
                        wrapper.AppendPulses(joined, measurement.Time, DeviceType, null, GetChannelNames(measurement.Parent), true);
                    }
                    else
                    {
                        if (!change)
                            DisposeContent(parent);
                        Show(parent, data, measurement.Parent);
                    }
                    if (parent.Content is PdWrapper shown)
                    {
                        shown.SaveNeeded -= OnSaveNeeded;
                        shown.SaveNeeded += OnSaveNeeded;
                        _shownMeasure = measurement;
                    }
                }
                catch (Exception e)
                {
                    AddVoidBlock(parent, e.Message);
                }
            };
            if (parent.Dispatcher.CheckAccess())
                update();
            else if (delay == true)
                parent.Dispatcher.BeginInvoke(update);
            else
                parent.Dispatcher.Invoke(update);
        }

        private void OnSaveNeeded(object sender, FeetbackParamEventArgs e)
        {
            if (_shownMeasure == null)
                return;
            foreach (var pair in e.Parameters)
                SaveParameter(_shownMeasure, pair.Key, pair.Value, e.Sender ?? sender);
        }

        #endregion

        #region IParameterFeedback

        /// <summary>
        /// Saves a value the user set in the PD view: "shift" keeps the phase shift for this measurement (degrees),
        /// "shift_drop" goes back to the device's own, "sens" keeps the channels' sensitivities. A recorded (runtime)
        /// measurement has no blocks, so its shift goes to its folder (CUSTOMPHASESHIFT, by the measurement's time).
        /// </summary>
        public virtual void SaveParameter(MeasureInfo measurement, string key, string value, object sender)
        {
            var folder = measurement?.Parent;
            if (folder == null || key == null)
                return;
            key = key.ToLowerInvariant();
            if (key != "shift" && key != "shift_drop" && key != "sens")
                return;
            if (measurement.Attribute != MeasureAttribute.Runtime)
            {
                SaveCustomParameter(measurement, key == "sens" ? "sens" : "shift", key == "shift_drop" ? null : value);
                return;
            }
            if (key == "sens")
                return;
            var shifts = folder.GetXmlAttributeAs<DoubleCollection>(FolderAttribute.SHIFT) ?? new DoubleCollection();
            shifts.Items.RemoveAll(i => i.Key == measurement.Time.Ticks);
            if (key == "shift")
                shifts.Items.Add(new DoubleItem { Key = measurement.Time.Ticks, Value = double.Parse(value, CultureInfo.InvariantCulture) });
            folder.AddXmlAttribute(FolderAttribute.SHIFT, shifts);
            folder.SaveAttributes();
        }

        #endregion

        /// <summary>
        /// Replaces the view with a block that tells there is nothing to show (the message, or "No PD data").
        /// </summary>
        public static void AddVoidBlock(ContentControl parent, string message)
        {
            if (parent == null)
                return;
            DisposeContent(parent);
            parent.Content = new TextBlock
            {
                Text = string.IsNullOrEmpty(message) ? Resources.PulseDataNotExists : message,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
        }

        /// <summary>
        /// Empties the view and disposes what it showed (a PdWrapper stops its timer and 3-D views).
        /// </summary>
        public static void DisposeContent(ContentControl parent)
        {
            var disposable = parent.Content as IDisposable;
            parent.Content = null;
            disposable?.Dispose();
        }

        private static Dictionary<int, string> GetChannelNames(DeviceFolder folder)
        {
            var names = folder?.GetChannelNames();
            if (names == null)
                return new Dictionary<int, string>();
            return names.Items.GroupBy(n => (int)n.Index).ToDictionary(g => g.Key, g => g.First().Name);
        }
    }
}
