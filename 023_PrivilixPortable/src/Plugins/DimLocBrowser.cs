/*
 * Plugin for "DIMLOC" device measurements, which are lists of typed data blocks: type 0 is the
 * stParameters header, type 1 holds pulse payloads, type 2 holds extra data or acoustic samples,
 * type 3 holds a frequency-scan record, and type 4 is a settings block. The header's MeasType
 * drives every stage: ParseHeader picks the measure type and summary parameters, ShowOverride
 * builds the matching viewer, and GetData hands out pulse data. PostProcessMeasurementBlocks
 * renumbers a settings block to a type of 65535 or above, which ParseHeader then reports as
 * Settings. SyncFolderStructure reconciles local folders with the device's directory list, both
 * through the UI dispatcher and over Modbus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Windows.Threading;

using JalvaRel.Data;
using JalvaRel.Data.DimLoc;
using JalvaRel.IO;
using JalvaRel.Reporting;
using JalvaRel.Server.Diagnostic.Charts;
using JalvaRel.Server.Diagnostic.Tools;
using JalvaRel.Server.Folders;

using Privilix.Portable.DataModel;
using Privilix.Portable.Properties;

using Modbus.Device;

using ClosedXML.Excel;

namespace Privilix.Portable.Plugins
{
    public class DimLocBrowser : BaseParamFeedbackPDAdd,
                                 IDeviceMeasureBrowser,
                                 IDeviceManager,
                                 IAdditionalMeasureInfoParser
    {
        /// <summary>
        /// Code page 1251 decoder used only by GetHintLines to turn the header's raw Hint bytes
        /// into text.
        /// </summary>
        private static readonly Encoding e1251 = Encoding.GetEncoding(1251);

        public override string DeviceType => "DIMLOC";

        /// <summary>
        /// Deserializes the first type-0 block as the header; returns null when the measurement has
        /// no such block, and callers must handle that null.
        /// </summary>
        public static stParameters GetHeader(DeviceMeasurement measurement)
        {
            var b0 = measurement.Blocks.FirstOrDefault(b => b.Type == 0);
            return b0 ==null ? null : b0.GetData().Deserialize<stParameters>();
        }

        /// <summary>
        /// Maps the header's MeasType onto a MeasureType and adds the summary values shown for that
        /// kind, all stamped with the given time.
        /// </summary>
        public override MeasureHeaderParameters ParseHeader(DeviceMeasurement measurement, DateTime time)
        {
            var rslt = new MeasureHeaderParameters();
            var blk0 = GetHeader(measurement);
            if(blk0 != null)
            {
                switch ((MeasTypes)blk0.MeasType)
                {
                    case MeasTypes.HFUHFPD:
                    case MeasTypes.UHFPD:
                    case MeasTypes.HFPD:
                        rslt.MeasureType = MeasureType.HF;
                        rslt.Parameters.Add(new NamedParameter((int)MeasureParameter.PDI, Resources.PDIHF, blk0.Energy, time));
                        // Within the HF group, HFPD and HFUHFPD also add Q02 under different
                        // captions, while plain UHFPD gets only the PDI parameter.
                        switch ((MeasTypes)blk0.MeasType)
                        {
                            case MeasTypes.HFPD:
                                rslt.Parameters.Add(new NamedParameter((int)MeasureParameter.Q02, Resources.Q02HF, blk0.Q02, time));
                                break;
                            case MeasTypes.HFUHFPD:
                                rslt.Parameters.Add(new NamedParameter((int)MeasureParameter.Q02, Resources.Q02HFV, blk0.Q02, time));
                                break;
                        }
                        break;
                    case MeasTypes.UHFPD_2:
                        rslt.MeasureType = MeasureType.UHF;
                        rslt.Parameters.Add(new NamedParameter((int)MeasureParameter.PDI, Resources.PDIUHF, blk0.Energy, time));
                        rslt.Parameters.Add(new NamedParameter((int)MeasureParameter.Q02, Resources.Q02UHF, blk0.Q02, time));
                        break;
                    // A frequency scan adds no summary parameters; its data is read from the
                    // type-3 block when shown.
                    case MeasTypes.FreqScan:
                        rslt.MeasureType = MeasureType.Spectrum;
                        break;
                    case MeasTypes.Hearing:
                        rslt.MeasureType = MeasureType.dBAE;
                        rslt.Parameters.Add(new NamedParameter((int)MeasureParameter.AmplitudeDBAE, Resources.AmplitudeDBAE, blk0.Q02, time));
                        rslt.Parameters.Add(new NamedParameter((int)MeasureParameter.Frequency, Resources.Frequency, blk0.Frequency, time));
                        break;
                    case MeasTypes.Acoustic:
                        //Выбор между режимами LF-PRPD и АЭ происходит по кол-ву снимаемых блоков с данными
                        if (blk0.PulseLen < 32)
                        {
                            // PulseLen below 32 means LF-PRPD, where Q02 is reported as amplitude;
                            // otherwise acoustic mode uses Energy as amplitude and Q02 as excess.
                            // For example, PulseLen 16 gives LFPRPD and PulseLen 256 gives
                            // Acoustyc. ShowOverride applies the same threshold.
                            rslt.MeasureType = MeasureType.LFPRPD;
                            rslt.Parameters.Add(new NamedParameter((int)MeasureParameter.AmplitudeMv, Resources.AmplitudeMv, blk0.Q02, time));
                            rslt.Parameters.Add(new NamedParameter((int)MeasureParameter.Frequency, Resources.Frequency, blk0.Frequency, time));
                        }
                        else
                        {
                            rslt.MeasureType = MeasureType.Acoustyc;
                            rslt.Parameters.Add(new NamedParameter((int)MeasureParameter.AmplitudeMv, Resources.AmplitudeMv, blk0.Energy, time));
                            rslt.Parameters.Add(new NamedParameter((int)MeasureParameter.Excess, Resources.Excess, blk0.Q02, time));
                            rslt.Parameters.Add(new NamedParameter((int)MeasureParameter.Frequency, Resources.Frequency, blk0.Frequency, time));
                        }
                        break;
                    default:
                        rslt.MeasureType = MeasureType.Default;
                        break;
                }
            } else
            {
                // With no header, a block whose type is 65535 or more (as set by
                // PostProcessMeasurementBlocks) marks a settings record; otherwise the result is
                // returned as constructed.
                if (measurement.Blocks.Any(b => b.Type >= 65535))
                {
                    rslt.MeasureType = MeasureType.Settings;
                }
            }
            return rslt;
        }

        /// <summary>
        /// Builds the viewer for the measurement inside parent. Returns true whenever a header
        /// block exists, even if a branch finds too little data and leaves parent.Content
        /// untouched; returns false only when there is no header.
        /// </summary>
        protected override bool ShowOverride(ContentControl parent, DeviceMeasurement measurement)
        {
            var blk0  = measurement.Blocks.FirstOrDefault(b => b.Type == 0);
            if (blk0 != null)
            {
                var par = blk0.GetData().Deserialize<stParameters>();
                switch ((MeasTypes)par.MeasType)
                {
                    case MeasTypes.UHFPD_2:
                    case MeasTypes.HFUHFPD:
                    case MeasTypes.UHFPD:
                    case MeasTypes.HFPD:
                        {
                            // All type-1 blocks are passed in their stored order as pulse
                            // payloads; the type-2 block is optional and passed as null when
                            // absent.
                            var pul = measurement.Blocks.Where(b => b.Type == 1).Select(b => b.GetData()).ToList();
                            var blk2 = measurement.Blocks.FirstOrDefault(b => b.Type == 2);

                            // Without pulse blocks nothing is shown and the previous content
                            // stays.
                            if (pul.Any())
                            {
                                var device = GetSignals(DeviceType, blk0.GetData(), pul, null, blk2?.GetData(), null, measurement);
                                PdSettingsManager.Configure();
                                PdSettingsManager.ConfigureEquipment(measurement.ParentFolder);

                                var pdCtrl = new PdWrapper { CanSaveShift = true };
                                pdCtrl.AppendPulses(device, measurement.Time, DeviceType);
                                parent.Content = pdCtrl;
                            }
                        }
                        break;

                    case MeasTypes.Hearing:
                        {
                            // Unlike the HF branch, the settings manager is configured here before
                            // the pulse check, so it runs even when there are no pulses.
                            var pul = measurement.Blocks.Where(b => b.Type == 1).Select(b => b.GetData()).ToList();
                            PdSettingsManager.Configure();
                            PdSettingsManager.ConfigureEquipment(measurement.ParentFolder);
                            if (pul == null || !pul.Any())
                                break;
                            var device = GetSignals(DeviceType, blk0.GetData(), pul, null, null, null, measurement);

                            var pdCtrl = new PdWrapper { CanSaveShift = true };
                            pdCtrl.AppendPulses(device, measurement.Time, DeviceType);
                            parent.Content = pdCtrl;
                        }
                        break;

                    case MeasTypes.Acoustic:
                        {
                            var pul = measurement.Blocks.Where(b => b.Type == 1).Select(b => b.GetData()).ToList();
                            PdSettingsManager.Configure();
                            PdSettingsManager.ConfigureEquipment(measurement.ParentFolder);
                            // Same PulseLen threshold as ParseHeader: short pulses are shown as
                            // PRPD pulses, longer ones as a sampled acoustic waveform from the
                            // type-2 block.
                            if (pul != null && par.PulseLen < 32)
                            {
                                if (pul.Any())
                                {
                                    var device = GetSignals(DeviceType, blk0.GetData(), pul, null, null, null, measurement);
                                    var pdCtrl = new PdWrapper { CanSaveShift = true };
                                    pdCtrl.AppendPulses(device, measurement.Time, DeviceType);
                                    parent.Content = pdCtrl;
                                }
                            } else
                            {
                                var ds = measurement.Blocks.FirstOrDefault(b => b.Type == 2);
                                if (ds != null)
                                {
                                    var dat = ds.GetData();
                                    // The product is computed in long so a large Pulses times
                                    // PulseLen cannot wrap. Example: Pulses 5 and PulseLen 256
                                    // give (5-1)*256 = 1024 samples, which need 2048 bytes.
                                    var sampleCount = ((long)par.Pulses - 1) * par.PulseLen;
                                    // Requires whole 16-bit samples, a non-negative count (Pulses
                                    // 0 gives a negative count and skips drawing), and enough
                                    // bytes for every sample; a larger block is read only up to
                                    // sampleCount.
                                    if (dat.Length % 2 == 0 && sampleCount >= 0 && sampleCount * 2 <= dat.Length)
                                    {
                                        var sgnl = new AcousticChannel()
                                        {
                                            Offset = par.GetAcOffset(),
                                            Frequancy = par.Frequency,
                                            Amplitude = par.Energy,
                                            Excess = par.Q02
                                        };
                                        var shrtdat = new short[sampleCount];
                                        // Reinterprets the raw bytes as 16-bit samples in the
                                        // machine's byte order.
                                        Buffer.BlockCopy(dat, 0, shrtdat, 0, (int)(sampleCount * 2));
                                        for (int i = 0; i < shrtdat.Length; i++)
                                        {
                                            // Each sample is scaled by 1000/2047, so 2047 becomes
                                            // 1000 and -1024 becomes about -500.2; the sample
                                            // index is used as the point position.
                                            sgnl.Points.Add(
                                                new BaseAcousticPoint(shrtdat[i] * 1000 / 2047f, i, par.Frequency, sgnl)
                                                );
                                        }

                                        // An acoustic control already in parent is reused and only
                                        // its source replaced; CanBeReplaced allows this only
                                        // between acoustic measurements.
                                        var ctrl = parent.Content as AcousticPdControlGroup;
                                        if (ctrl == null)
                                        {
                                            ctrl = new AcousticPdControlGroup();
                                            parent.Content = ctrl;
                                        }

                                        // The acoustic device holds the single channel built
                                        // above.
                                        ctrl.ItemsSource = new AcousticDevice { sgnl };
                                    }
                                }
                            }
                        }
                        break;

                    case MeasTypes.FreqScan:
                        {
                            // Without a type-3 block nothing is shown, though the method still
                            // returns true.
                            var freqPar = measurement.Blocks.FirstOrDefault(b => b.Type == 3);
                            if (freqPar != null)
                            {
                                var spctrl = new SpecControl();

                                var freqData = freqPar.GetData().Deserialize<stFreqScan>();
                                // PRPD pulses are overlaid on the spectrum only when the scan
                                // record names a PRPD measurement type and type-1 blocks exist.
                                if (freqData.PRPD.MeasType != T_Tuner_PDMeasTypes.T_Tuner_PDMeasType_NONE)
                                {
                                    var pul = measurement.Blocks.Where(b => b.Type == 1).Select(b => b.GetData()).ToList();
                                    var blk2 = measurement.Blocks.FirstOrDefault(b => b.Type == 2);

                                    if (pul.Any())
                                    {
                                        var device = GetSignals(DeviceType, blk0.GetData(), pul, null, blk2?.GetData(), null, measurement);
                                        PdSettingsManager.Configure();
                                        PdSettingsManager.ConfigureEquipment(measurement.ParentFolder);

                                        spctrl.AppendPulses(device, measurement.Time, DeviceType, freqData);
                                    }
                                }
                                // The control's Version is taken from the header's
                                // StartFreq_45_or_200 field before the scan record is bound.
                                spctrl.Version = par.StartFreq_45_or_200;
                                
                                spctrl.ItemsSource = freqData;
                                parent.Content = spctrl;
                            }
                        }
                        break;
                }

                return true;
            } else
            {
                return false;
            }
        }

        /// <summary>
        /// Supports only T of IPdDevice&lt;IComplexPulse&gt;, and only for the HF/UHF measurement
        /// kinds with at least one pulse block; every other request returns default(T), which is
        /// null for reference types.
        /// </summary>
        public override T GetData<T>(DeviceMeasurement measurement)
        {
            if (typeof(T) == typeof(IPdDevice<IComplexPulse>))
            {
                var blk0 = measurement.Blocks.FirstOrDefault(b => b.Type == 0);
                if (blk0 != null)
                {
                    var par = blk0.GetData().Deserialize<stParameters>();
                    switch ((MeasTypes)par.MeasType)
                    {
                        case MeasTypes.UHFPD_2:
                        case MeasTypes.HFUHFPD:
                        case MeasTypes.UHFPD:
                        case MeasTypes.HFPD:
                            {
                                var pul = measurement.Blocks.Where(b => b.Type == 1).Select(b => b.GetData()).ToList();
                                var blk2 = measurement.Blocks.FirstOrDefault(b => b.Type == 2);
                                if (pul.Any())
                                {
                                    // The double cast through object is needed because T is
                                    // generic and cannot be cast to directly from the GetSignals
                                    // result.
                                    return (T)(object)GetSignals(DeviceType, blk0.GetData(), pul, null, blk2?.GetData(), null, measurement);
                                }
                            }
                            break;
                    }
                }
            }

            return default(T);
        }

        /// <summary>
        /// Returns true only when the current content is an acoustic control and both the old and
        /// new infos are Acoustyc, letting the acoustic view be refilled instead of rebuilt.
        /// </summary>
        public override bool CanBeReplaced(MeasureInfo oldInfo, MeasureInfo newInfo, DeviceFolder oldFolder, DeviceFolder newFolder, object content)
        {
            if (!(content is AcousticPdControlGroup)) return false;
            if (oldInfo == null || newInfo == null) return false;
            return (oldInfo.Type == newInfo.Type && oldInfo.Type == MeasureType.Acoustyc);
        }

        /// <summary>
        /// Only HF, Acoustyc and HFUHF measurement types can be added for this device.
        /// </summary>
        public override bool CanAddMeasureType(MeasureType type)
        {
            switch (type)
            {
                case MeasureType.HF:
                case MeasureType.Acoustyc:
                case MeasureType.HFUHF:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// APDExport is the only device action reported as supported.
        /// </summary>
        public override bool SupportsAction(DeviceAction mode)
        {
            switch (mode)
            {
                case DeviceAction.APDExport:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Reads the device's directory names through a fresh PortableDevice root and a throwaway
        /// folder. When remove is false, device directories missing locally are created locally,
        /// and local folders missing on the device are added to it. When remove is true, all listed
        /// device directories are removed and every local folder name is added back.
        /// </summary>
        public void SyncFolderStructure(IDeviceConnection connection, bool remove, Dispatcher dispatcher)
        {
            var root = new PortableDevice();
            var dummyFolder = new DeviceFolder(root, null);
            var containerFolder = false;
            var dirs = dummyFolder.GetDirListFromDevice(root, 
                                      false, 
                                      false,
                                      ref containerFolder, 
                                      connection.ValdConnection,
                                      false,
                                      true,
                                      false).Select(f => f.Name).ToList();
            // This snapshot of local names is taken before any local folders are created below, so
            // folders that come only from the device are not pushed back to it.
            var exisingFolders = new List<string>();
            // The connection is treated either as a whole device or as one folder, and new local
            // folders go under whichever it is.
            if(connection is PortableDevice)
            {
                exisingFolders.AddRange((connection as PortableDevice).Children.Select(c => c.Name));
                if (!remove)
                {
                    foreach(var dir in dirs)
                    {
                        // Names are compared case-insensitively, so a device directory that
                        // differs only in case from a local folder is not created again.
                        if (!(connection as PortableDevice).Children.Any(c => c.Name.ToLowerInvariant() == dir.ToLowerInvariant()))
                        {
                            // Local folders are created through the dispatcher because Children is
                            // changed on the UI thread; a folder that fails to create is silently
                            // skipped and the loop continues.
                            dispatcher.Invoke(new Action<PortableDevice, string>((d, n) => {
                                try
                                {
                                    var folder = new DeviceFolder(d, null) { Name = DeviceFolder.MakeValidFileName(dir) };
                                    d.Children.Add(folder);
                                    folder.CreateSelf();
                                } catch
                                {

                                }
                            }), connection, dir);
                        }
                    }
                }
            } else
            {
                var folder = connection as DeviceFolder;
                if(folder != null)
                {
                    exisingFolders.AddRange(folder.Children.Select(c => c.Name));
                }
                if (!remove)
                {
                    foreach (var dir in dirs)
                    {
                        if (!(folder.Children.Any(c => c.Name.ToLowerInvariant() == dir.ToLowerInvariant())))
                        {
                            dispatcher.Invoke(new Action<DeviceFolder, string>((f, n) => {
                                try
                                {
                                    var sub = new DeviceFolder(f.ParentDevice, f) { Name = DeviceFolder.MakeValidFileName(dir) };
                                    f.Children.Add(sub);
                                    sub.CreateSelf();
                                }
                                catch
                                {

                                }
                            }), folder, dir);
                        }
                    }
                }

            }

            // The Modbus master is disposed after the sync whether it completes or throws.
            using (var master = connection.ValdConnection.CreateModbusMaster())
            {
                try
                {
                    if(remove)
                    {
                        // In remove mode the placeholder directory exists on the device while
                        // every listed directory is removed and the local ones are added; the
                        // finally block removes it again even when a step throws.
                        FolderFactory.Add(master, connection.ValdConnection.ModbusAddress, "##TMPDIR##");
                    }
                    if (remove)
                    {
                        foreach (var dir in dirs)
                        {
                            // The first failed remove or add throws with FolderSyncError and stops
                            // the remaining steps.
                            if (!FolderFactory.Remove(master, connection.ValdConnection.ModbusAddress, dir))
                                throw new Exception(Resources.FolderSyncError);
                        }
                    }
                    else
                    {
                        foreach (var dir in dirs)
                        {
                            // In add mode each device directory cancels the first local name
                            // matching it case-insensitively, so only local folders the device
                            // lacks are added over Modbus.
                            var ds = exisingFolders.FirstOrDefault(s => s.ToLowerInvariant() == dir.ToLowerInvariant());
                            if (!string.IsNullOrEmpty(ds))
                            {
                                exisingFolders.Remove(ds);
                            }
                        }
                    }
                    foreach(var dir in exisingFolders)
                    {
                        if (!FolderFactory.Add(master, connection.ValdConnection.ModbusAddress, dir))
                            throw new Exception(Resources.FolderSyncError);
                    }
                }
                finally
                {
                    if (remove)
                    {
                        FolderFactory.Remove(master, connection.ValdConnection.ModbusAddress, "##TMPDIR##");
                    }
                }
            }
        }

        /// <summary>
        /// Folder syncing, folder lookup and block post-processing are the only device manager
        /// functions reported as supported.
        /// </summary>
        public bool SupportsDeviceManagerFunction(DeviceManagerFunction function)
        {
            switch(function)
            {
                case DeviceManagerFunction.SyncFolders:
                case DeviceManagerFunction.GetFolder:
                case DeviceManagerFunction.PostProcessMeasurementBlocks:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Turns a measurement that carries a type-4 block into a settings record: the block's new
        /// type is its last two bytes, read as an unsigned 16-bit value in machine byte order, plus
        /// 65535. For example, a value of 3 gives type 65538. Every other block is then dropped.
        /// Missing or too-short data leaves the measurement unchanged, and any exception is
        /// swallowed.
        /// </summary>
        public void PostProcessMeasurementBlocks(DeviceMeasurement measurement)
        {
            try
            {
                var nb = measurement.Blocks.FirstOrDefault(b => b.Type == 4);
                if (nb == null) return;
                var dat = nb.GetData();
                if (dat == null || dat.Length < 2) return;
                nb.Type = BitConverter.ToUInt16(dat, dat.Length - 2) + 65535;

                // Iterating over a copy from ToArray lets blocks be removed from the list while
                // looping.
                if(measurement.Blocks.Count > 1)
                {
                    foreach(var b in measurement.Blocks.ToArray())
                    {
                        if (b != nb) measurement.Blocks.Remove(b);
                    }
                }
            } catch { }
        }

        /// <summary>
        /// Returns the header's hint as a single line with trailing NUL padding removed. It returns
        /// null when the hint is empty or when anything throws, including the null header that
        /// GetHeader returns for a measurement without a type-0 block.
        /// </summary>
        public IEnumerable<string> GetHintLines(DeviceMeasurement measurement)
        {
            try
            {
                var par = GetHeader(measurement);
                var hint = e1251.GetString(par.Hint).TrimEnd('\0');
                if (string.IsNullOrEmpty(hint)) return null;
                return new string[] { hint };
            } catch
            {
                return null;
            }
        }

        /// <summary>
        /// Every measurement is saved to the given root folder, whatever its content.
        /// </summary>
        public DeviceFolder GetFolderToSave(DeviceFolder rootFolder, DeviceMeasurement measurement)
        {
            return rootFolder;
        }
    }
}
