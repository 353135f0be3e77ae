/*
 * Reads AR700 measurements, which are made of typed data blocks. A Config block, deserialized into
 * stParameters, decides everything else. PostProcessMeasurementBlocks runs once per measurement:
 * it decodes the acoustic and pulse data, writes peak amplitudes, PDI and Q02 back into the Config
 * block, and adds 100 to Sec as a done marker. ParseHeader reports those values only after that
 * marker is present. ShowOverride picks a location view, an acoustic control group or an HF pulse
 * wrapper. The heavy decoding runs on a background task, and the result is handed to the control
 * through its Dispatcher. CDM15Browser reuses CDM30Browser and renames the device type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Threading;
using JalvaRel.CommonControlos;
using JalvaRel.CommonObjects;
using JalvaRel.Configuration;
using JalvaRel.Data;
using JalvaRel.Data.AR700;
using JalvaRel.IO;
using JalvaRel.PdExpert;

using JalvaRel.Server.Diagnostic.Charts;
using JalvaRel.Server.Diagnostic.Tools;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Privilix.Portable.Properties;
using Privilix.Portable.DataModel;


using JalvaRel.Plugins.Vmd;
using DRUsbNet.Standard;
using System.Threading.Tasks;


using System.Xml.Serialization;

using JalvaRel.Server.Diagnostic;
using System.Windows;

namespace Privilix.Portable.Plugins
{
#region AR700

    public class AR700Browser : BaseParamFeedbackPDAdd, IDeviceMeasureBrowser, IDeviceManager
    {
        public override string DeviceType => "AR700";

        /// <summary>
        /// Deserializes the first Config block into stParameters, or returns null when the
        /// measurement has no Config block.
        /// </summary>
        public static stParameters GetHeader(DeviceMeasurement measurement)
        {
            var header = measurement.Blocks.FirstOrDefault(b => b.Type == (ushort)AR700BlockType.Config);
            if (header != null)
            {
                return header.GetData().Deserialize<stParameters>();
            }
            return null;
        }

        /// <summary>
        /// Builds the list header from the Config block, or marks the measurement as Settings when
        /// only device-specific settings blocks exist.
        /// </summary>
        public override MeasureHeaderParameters ParseHeader(DeviceMeasurement measurement, DateTime time)
        {
            MeasureHeaderParameters p = new MeasureHeaderParameters();

            var ar700 = GetHeader(measurement);
            if (ar700 != null)
            {
                // A Type of 1 marks a localization measurement, which gets no summary parameters
                // here.
                if(ar700.Type == 1)
                {
                    p.MeasureType = MeasureType.Loc;
                }
                else
                {
                    var wt = ar700.MeasureType;
                    // The switch has no default case, so any other measure type leaves
                    // p.MeasureType as MeasureHeaderParameters set it.
                    switch (wt)
                    {
                        case AR700MeasureType.HF:
                            p.MeasureType = MeasureType.HF;
                            break;

                        case AR700MeasureType.Full:
                            p.MeasureType = MeasureType.LFHF;
                            break;

                        case AR700MeasureType.Acoustyc:
                            p.MeasureType = MeasureType.Acoustyc;
                            break;
                    }
                    // Sec reaches 100 only after PostProcessMeasurementBlocks has added 100 to it.
                    // Before that, the amplitude, PDI and Q02 fields are not filled from the data,
                    // so no parameters are reported.
                    if (ar700.Sec >= 100)
                    {
                        if (wt == AR700MeasureType.Acoustyc || wt == AR700MeasureType.Full)
                        {
                            // Channels 0 to 3 are labelled 1 to 4. NaN is written by
                            // post-processing for disabled channels, so those are skipped. The
                            // stored amplitude was divided by 1000, so multiplying restores the
                            // point scale: a stored 0.03 shows as 30.
                            for (short i = 0; i < 4; i++)
                            {
                                string name = $"{Resources.Channel} {i + 1}";
                                if (!float.IsNaN(ar700.AmplitudeAcoustic[i]))
                                {
                                    p.Parameters.Add(new NamedParameter(200, Resources.AmplitudeMv, ar700.AmplitudeAcoustic[i] * 1000, time, name, NamedParameterUnit.None, i));
                                }
                            }
                        }
                        if (wt == AR700MeasureType.HF || wt == AR700MeasureType.Full)
                        {
                            var sname = $"{Resources.Channel} HF";
                            // HF parameters use short.MinValue as their channel index, which keeps
                            // them apart from acoustic channels 0 to 3. Q02 times Sens gives the
                            // charge value, while id 102 keeps the raw Q02.
                            p.Parameters.Add(new NamedParameter(100, Resources.PDIHF, ar700.PDI, time, sname, NamedParameterUnit.Power, short.MinValue));
                            p.Parameters.Add(new NamedParameter(101, Resources.Q02HF, ar700.Q02 * ar700.Sens, time, sname, NamedParameterUnit.Nanoculons, short.MinValue));
                            p.Parameters.Add(new NamedParameter(102, Resources.Q02HFV, ar700.Q02, time, sname, NamedParameterUnit.None, short.MinValue));
                        }
                    }
                }
            }
            else if (measurement.Blocks.Any(b => b.Type >= (ushort)InterfaceBlockType.DeviceSpecificSettings))
            {
                // Any block type at or above DeviceSpecificSettings, without a Config block, is
                // treated as a settings record.
                p.MeasureType = MeasureType.Settings;
            }


            return p;
        }

        /// <summary>
        /// Returns true whenever a Config block exists, even if no view was built, and false
        /// otherwise.
        /// </summary>
        protected override bool ShowOverride(ContentControl parent, DeviceMeasurement measurement)
        {
            var header = measurement.Blocks.FirstOrDefault(b => b.Type == (ushort)AR700BlockType.Config);
            if (header != null)
            {
                var arc = header.GetData().Deserialize<stParameters>();
                // A positive Type selects the sensor-location view, drawn from the PrjSave block.
                if (arc.Type > 0)
                {
                    var projB = measurement.Blocks.FirstOrDefault(b => b.Type == (ushort)AR700BlockType.PrjSave);
                    if (projB != null)
                    {
                        var device = GetAcousticDevice(arc, measurement);

                        // Buffer.BlockCopy reinterprets the raw bytes as 16-bit values in machine
                        // byte order. These values are read as x, y, z triplets in hundredths; for
                        // example, 150, -20, 300 becomes the point (1.5, -0.2, 3.0).
                        var arr = projB.GetData();
                        var projSave = new short[arr.Length / 2];
                        Buffer.BlockCopy(arr, 0, projSave, 0, arr.Length);
                        List<SensorPoint> points = new List<SensorPoint>();
                        for (int i = 0; i < projSave.Length; i += 3)
                        {
                            points.Add(new SensorPoint(projSave[i] / 100d, projSave[i + 1] / 100d, projSave[i + 2] / 100d));
                        }

                        ACLocationControl control = new ACLocationControl();
                        parent.Content = control;
                        control.Draw(device, points);
                    }
                }
                else
                {
                    // Settings and equipment for the measurement's folder are configured before
                    // any PD control is created or filled.
                    PdSettingsManager.Configure();
                    PdSettingsManager.ConfigureEquipment(measurement.ParentFolder);
                    switch (arc.MeasureType)
                    {
                        case AR700MeasureType.Acoustyc:
                        case AR700MeasureType.Full:
                            {
                                // An existing AcousticPdControlGroup is kept and refilled rather
                                // than replaced. This matches CanBeReplaced, which allows reuse
                                // only for this control type.
                                var control = parent.Content as AcousticPdControlGroup;
                                if (control == null)
                                {
                                    control = new AcousticPdControlGroup();
                                    parent.Content = control;
                                }
                                // ShowAsync tells the two views apart by which tuple item is
                                // non-null: Item3 for the acoustic group and Item2 for the HF
                                // wrapper.
                                Task.Factory.StartNew(ShowAsync, new Tuple<DeviceMeasurement, PdWrapper, AcousticPdControlGroup, stParameters>(measurement, null, control, arc));
                            }
                            break;

                        case AR700MeasureType.HF:
                            // HF measurements always get a fresh wrapper.
                            var wrapper = new PdWrapper() { CanSaveShift = true };
                            parent.Content = wrapper;
                            Task.Factory.StartNew(ShowAsync, new Tuple<DeviceMeasurement, PdWrapper, AcousticPdControlGroup, stParameters>(measurement, wrapper, null, arc));
                            break;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs on a thread-pool task. Decoding happens here, and only the assignment to the
        /// control is posted to its Dispatcher, because WPF controls must be touched on their own
        /// thread. Every exception is swallowed, so a failed load leaves the control as it was.
        /// </summary>
        private void ShowAsync(object state)
        {
            DeviceMeasurement measurement = null;
            try
            {
                var stateTuple = state as Tuple<DeviceMeasurement, PdWrapper, AcousticPdControlGroup, stParameters>;
                if (stateTuple == null)
                    return;

                var arc = stateTuple.Item4;
                measurement = stateTuple.Item1;
                PdWrapper pdWrapper = stateTuple.Item2;
                AcousticPdControlGroup pdGroup = stateTuple.Item3;

                if (pdGroup != null)
                {
                    var device = InitializeAcousticDevice(arc, measurement);

                    // BeginInvoke returns at once, so the control is filled later on the UI
                    // thread.
                    pdGroup.Dispatcher.BeginInvoke(new Action<AcousticDevice, AcousticPdControlGroup>((d, c) => c.ItemsSource = d), device, pdGroup);
                }
                else if (pdWrapper != null)
                {
                    var pdDevice = GetData<IPdDevice<IComplexPulse>>(measurement);
                    // The lambda captures measurement to pass its Time along with the decoded
                    // pulses.
                    pdWrapper.Dispatcher.BeginInvoke(new Action<PdWrapper, IPdDevice<IComplexPulse>>((c, pulses) =>
                    c.AppendPulses(pulses, measurement.Time, DeviceType, null, new Dictionary<int, string>(), false, true, null, false)), pdWrapper, pdDevice);
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Builds the device geometry, then adds one AcousticChannel for each enabled channel 0 to
        /// 3 that has its own block, numbered StartA plus the channel index.
        /// </summary>
        private AcousticDevice InitializeAcousticDevice(stParameters parameters, DeviceMeasurement measurement)
        {
            var device = GetAcousticDevice(parameters, measurement);
            
            for (int i = 0; i < 4; i++)
            {
                // The per-channel try means a bad block drops only that channel; the rest are
                // still added.
                try
                {
                    if (!parameters.EnabledChannels[i])
                        continue;
                    var block = measurement.Blocks.FirstOrDefault(b => b.Type == (ushort)(AR700BlockType.StartA + i));
                    if (block == null)
                        continue;

                    // SamplingRate is the reciprocal of Dx, truncated to an int; for example, a Dx
                    // of 0.000001 gives 1,000,000.
                    var channel = new AcousticChannel() { Owner = device, Number = i, SamplingRate = (int)(1 / parameters.Dx) };
                    channel.Offset = parameters.CalculateOffset();
                    channel.Frequancy = parameters.Freq;
                    var Values = block.GetData();

                    // The buffer is sized by parameters.Count, and the block bytes are copied into
                    // it as 16-bit samples.
                    var address = new short[parameters.Count];
                    Buffer.BlockCopy(Values, 0, address, 0, Values.Length);

                    var scale = parameters.ScaleDat[i];

                    for (int j = 0; j < parameters.Count; j++)
                    {
                        // Each sample is scaled by the channel's ScaleDat factor and by 1000; a
                        // raw 200 with a scale of 0.0001 gives 20.
                        channel.Points.Add(new AR700AcousticPoint(address[j] * scale * 1000, j, parameters.Freq, channel, channel.SamplingRate));
                    }
                    device.Add(channel);
                }
                catch
                {

                }
            }

            // Full measurements also carry electrical pulse data, which is attached for the
            // combined view and for post-processing.
            if (parameters.MeasureType == AR700MeasureType.Full)
            {
                device.ElecticPD = GetData<IPdDevice<IComplexPulse>>(measurement);
            }

            return device;
        }

        /// <summary>
        /// Geometry values are stored in hundredths: a Speed of 34000 gives 340, and each sensor
        /// coordinate and room size is divided by 100. Sensors are keyed 0 to 3.
        /// </summary>
        private AcousticDevice GetAcousticDevice(stParameters parameters, DeviceMeasurement measurement)
        {
            var device = new AcousticDevice();
            device.LocationInfo.SpeedOfSound = parameters.Speed / 100d;
            var coords = parameters.Coordinate2D;
            for (int i = 0; i < 4; i++)
            {
                device.LocationInfo.Sensors.Add(i, new SensorPoint(coords[i, 0] / 100d, coords[i, 1] / 100d, coords[i, 2] / 100d));
            }
            device.LocationInfo.LX = parameters.Size[0] / 100d;
            device.LocationInfo.LY = parameters.Size[1] / 100d;
            device.LocationInfo.LZ = parameters.Size[2] / 100d;
            device.DeviceType = DeviceType;
            device.Time = measurement.Time;
            return device;
        }

        /// <summary>
        /// Only IPdDevice&lt;IComplexPulse&gt; is supported. Any other T, a missing Config block, a
        /// measure type other than HF or Full, or no Signal blocks all return default(T).
        /// </summary>
        public override T GetData<T>(DeviceMeasurement measurement)
        {
            if (typeof(T) == typeof(IPdDevice<IComplexPulse>))
            {
                var configBlock = measurement.Blocks.FirstOrDefault(b => b.Type == (ushort)AR700BlockType.Config);
                if (configBlock != null)
                {
                    var parameters = configBlock.GetData().Deserialize<JalvaRel.Data.AR700.stParameters>();
                    if (parameters.MeasureType == AR700MeasureType.HF || parameters.MeasureType == AR700MeasureType.Full)
                    {
                        // All Signal blocks are passed in stored order. The Calibration block is
                        // optional and is passed as null when absent.
                        var blocks = measurement.Blocks.Where(b => b.Type == (ushort)AR700BlockType.Signal).Select(b => b.GetData()).ToList();
                        var cal = measurement.Blocks.FirstOrDefault(b => b.Type == (ushort)AR700BlockType.Calibration);
                        if (blocks.Any())
                        {
                            return (T)(object)GetSignals(DeviceType, configBlock.GetData(), blocks, null, cal?.GetData(), null, measurement);
                        }
                    }
                }
            }
            return default(T);
        }

        /// <summary>
        /// Allows the shown control to be reused only when it is an AcousticPdControlGroup and both
        /// measurements share the Acoustyc or LFHF type.
        /// </summary>
        public override bool CanBeReplaced(MeasureInfo oldInfo, MeasureInfo newInfo, DeviceFolder oldFolder, DeviceFolder newFolder, object content)
        {
            if (!(content is AcousticPdControlGroup))
                return false;
            if (oldInfo == null || newInfo == null)
                return false;
            return oldInfo.Type == newInfo.Type && (oldInfo.Type == MeasureType.Acoustyc || oldInfo.Type == MeasureType.LFHF);
        }

        /// <summary>
        /// Accepts measure types whose byte value is 0 or 1, plus HFUHF.
        /// </summary>
        public override bool CanAddMeasureType(MeasureType type)
        {
            if ((byte)type <= 1 || type == MeasureType.HFUHF)
                return true;
            return false;
        }

        /// <summary>
        /// APDExport is the only supported action.
        /// </summary>
        public override bool SupportsAction(DeviceAction mode)
        {
            if (mode == DeviceAction.APDExport)
                return true;
            return false;
        }

        #region IDeviceManagerFunctions

        /// <summary>
        /// Decodes the measurement once and stores summary values in the Config block, then
        /// reserializes that block. Every exception is swallowed, which leaves the block unchanged.
        /// </summary>
        public void PostProcessMeasurementBlocks(DeviceMeasurement measurement)
        {
            try
            {
                var configBlock = measurement.Blocks.FirstOrDefault(b => b.Type == (ushort)AR700BlockType.Config);
                if (configBlock == null)
                    return;

                var parameters = configBlock.GetData().Deserialize<JalvaRel.Data.AR700.stParameters>();

                // Sec at or above 100 means this has already run, so repeated calls do nothing.
                if (parameters == null || parameters.Sec >= 100)
                    return;

                var enabledAcousticChannels = parameters.EnabledChannels;
                
                var device = InitializeAcousticDevice(parameters, measurement);

                // EnabledChannels is read at index 4 as well. That flag also gates the PDI and Q02
                // update below, separately from acoustic channels 0 to 3.
                if (enabledAcousticChannels[0] || enabledAcousticChannels[1] || enabledAcousticChannels[2] || enabledAcousticChannels[3] || enabledAcousticChannels[4])
                {
                    for (int i = 0; i < 4; i++)
                    {
                        if (enabledAcousticChannels[i])
                        {
                            var c = device.FirstOrDefault(ch => ch.Number == i);
                            if (c != null)
                            {
                                if (c.Points.Count > 0)
                                {
                                    // The peak absolute amplitude is divided by 1000 to undo the
                                    // scaling in InitializeAcousticDevice; points of 12, -30 and
                                    // 25 store 0.03.
                                    parameters.AmplitudeAcoustic[i] = c.Points.Max(p => Math.Abs(p.Amplitude)) / 1000;
                                }
                            }
                        }
                        else
                        {
                            // NaN marks a disabled channel, so ParseHeader skips it.
                            parameters.AmplitudeAcoustic[i] = float.NaN;
                        }
                    }
                }
                if (enabledAcousticChannels[4] && device.ElecticPD != null)
                {
                    // PDI and Q02 are taken from the first channel of the electrical PD data only.
                    var channel = device.ElecticPD.FirstOrDefault();
                    if (channel != null)
                    {
                        parameters.PDI = (float)channel.Power();
                        parameters.Q02 = (float)channel.GetQ02();
                    }
                }

                // Adding 100 records that processing is done; a Sec of 42 becomes 142. ParseHeader
                // and the check above both rely on this.
                parameters.Sec += 100;
                // The updated parameters replace the block data, and IsArchived is cleared because
                // the data has changed.
                configBlock.Data = parameters.Serialize();
                configBlock.IsArchived = false;
            }
            catch
            {

            }
        }

        /// <summary>
        /// PostProcessMeasurementBlocks is the only device-manager function reported as supported.
        /// </summary>
        public bool SupportsDeviceManagerFunction(DeviceManagerFunction function)
        {
            if (function == DeviceManagerFunction.PostProcessMeasurementBlocks)
                return true;
            return false;
        }

        /// <summary>
        /// Does nothing for this device.
        /// </summary>
        public void SyncFolderStructure(IDeviceConnection connection, bool remove, Dispatcher dispatcher) { }

        #endregion
    }

        #endregion

        #region CDM-15
        /// <summary>
        /// Inherits all of CDM30Browser's behaviour and changes only the reported device type.
        /// </summary>
        public class CDM15Browser : CDM30Browser
        {
            public override string DeviceType => "CDM-15";
        }
    #endregion

}
