/*
 * Plugs one device type into the measurement browser. It reads a measurement's header block (type
 * 0) and maps the device channel mode to a left and a right channel kind, then derives from them
 * the measure type, the enabled channels, the unit labels and the channel titles. Show builds WPF
 * controls from the header, the two per-channel sample blocks after it and an optional
 * phase-resolved matrix block (type 3), or shows a folder-wide max-values view when the caller
 * folder qualifies. GetFolderToSave splits the nameplate text of the last RFID tag into a route
 * name and a point path and resolves route folders from them. ShowSetup edits a serialized setup
 * buffer in place through a modal window run on the UI thread.
 */
using JalvaRel.Data;
using JalvaRel.Data.I3;
using JalvaRel.Server.Diagnostic.Charts;
using JalvaRel.Server.Routes;
using Privilix.Portable.DataModel;
using Privilix.Portable.Plugins.I3;
using Privilix.Portable.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Privilix.Portable;

namespace Privilix.Portable.Plugins
{
    /// <summary>
    /// Implements the browser, extra-info parser and route settings interfaces for one device type.
    /// The only instance state is SelectedIndex, which the tab control built in Show binds to.
    /// </summary>
    public class I3Browser : IDeviceMeasureBrowser, IAdditionalMeasureInfoParser, IRouteSettings
    {
        /// <summary>
        /// Key reported through DeviceType; being a constant, every instance reports the same
        /// value.
        /// </summary>
        private const string deviceType = "3I";
        public string DeviceType
        {
            get { return deviceType; }
        }

        /// <summary>
        /// Возвращает заголовок измерений
        /// </summary>
        /// <param name="measurement">Измерения</param>
        public static stParameters GetHeader(DeviceMeasurement measurement)
        {
            // The header is the first block whose Type is 0, which need not be Blocks[0]. The
            // channel sample blocks read in Show are picked by position instead.
            DeviceMeasurement.Block block = measurement.Blocks.
                FirstOrDefault(b => b.Type == 0);

            // Returns null when there is no type 0 block, and every caller in this class checks
            // for null before reading header fields.
            return block != null ? block.GetData().Deserialize<stParameters>() : null;
        }

        /// <summary>
        /// The type follows the channel modes of the header (acoustic over TEV over RF), and the channels
        /// whose mode is not None are the enabled ones. Without a header the measurement holds settings
        /// when a block type is ushort.MaxValue or above.
        /// </summary>
        public MeasureHeaderParameters ParseHeader(DeviceMeasurement measurement, DateTime time)
        {
            var result = new MeasureHeaderParameters();
            var header = GetHeader(measurement);
            if (header != null)
            {
                // Index 0 is the left channel and index 1 the right. For example, SAKU gives {SA,
                // SE}, Tev gives {TA, None}, and RFCT gives {RF, RF} because ModeToChannel ignores
                // the side for it.
                var modes = new[] { ModeToChannel(false, header.setup.channelMode), ModeToChannel(true, header.setup.channelMode) };
                result.MeasureType = GetMeasureType(modes);
                // Enabled channels are the indices of the non-None modes. Tev yields [0], SAKU
                // yields [0, 1], and an unmapped mode yields an empty array.
                result.EnabledChannels = Enumerable.Range(0, modes.Length).Where(i => !IsNone(modes[i])).Select(i => (ushort)i).ToArray();
            }
            else if (measurement.Blocks.Any(b => b.Type >= ushort.MaxValue))
            {
                // Reached only without a header. A block whose Type is ushort.MaxValue or above
                // marks a settings record; with neither, the result keeps its default type and
                // channels.
                result.MeasureType = MeasureType.Settings;
            }
            return result;
        }

        /// <summary>
        /// Returns 1 when the dialog is accepted and the edited setup has been written back into
        /// data. Otherwise it returns 0 and leaves data as it was. The window is run through the
        /// application dispatcher, so this can be called from a non-UI thread.
        /// </summary>
        public static int ShowSetup(byte[] data)
        {
            // The dispatched lambda sets both flags; closed gates the wait loop below and res
            // decides whether data is rewritten.
            bool closed = false;
            bool res = false;
            stSetup parameters = data.Deserialize<stSetup>();
            // Dispatcher.Invoke runs the lambda on the UI thread and returns only after it
            // finishes, including the modal ShowDialog.
            Application.Current.Dispatcher.Invoke(() =>
            {
                I3SetupWindow wnd = new I3SetupWindow();
                // Edits have to end up in parameters, because that variable is what gets
                // serialized back after the dialog.
                wnd.Setup = parameters;
                // A null dialog result, such as closing the window without a choice, counts as
                // cancel through GetValueOrDefault.
                res = wnd.ShowDialog().GetValueOrDefault();
                closed = true;
            });
            while (!closed)
                System.Threading.Thread.Sleep(100);
            if (res)
            {
                // The new bytes overwrite the caller's buffer from index 0. The loop runs over
                // newData's length, so data must be at least that long; any bytes past it keep
                // their old values.
                byte[] newData = parameters.Serialize();
                for (int i = 0; i < newData.Length; i++)
                    data[i] = newData[i];
                return 1;
            }
            return 0;
        }
        /// <summary>
        /// Adds a pulse-count parameter carrying N, with code 410, 411 or 412 for acoustic, TEV and
        /// RF. It then adds an energy parameter carrying E, whose code depends on both channel kind
        /// and unit. For example, TA with dBmV adds 411 and then 406. A None channel adds nothing.
        /// </summary>
        private void AddNamedParameter(MeasureHeaderParameters result, ChannelModeType type, UnitType unit, float E, float N, DateTime time)
        {
            // 400 is the fallback when the unit is not one of the listed dB units. An acoustic
            // channel in uW is therefore filed under 400, and so is a TEV channel in mW.
            ushort chanN = 400;
            string name = "";

            switch (type)
            {
                case ChannelModeType.SA:
                case ChannelModeType.SE:
                    name = Resources.I3Acoustic + ", ";
                    switch (unit)
                    {
                        case UnitType.dBm: chanN = 400; break;
                        case UnitType.dBmV: chanN = 401; break;
                        case UnitType.dBuV: chanN = 402; break;
                    }
                    result.Parameters.Add(new NamedParameter(410, name + Resources.I3Pulses, N, time));
                    break;
                case ChannelModeType.TA:
                case ChannelModeType.TE:
                    name = Resources.I3TEV + ", ";
                    switch (unit)
                    {
                        case UnitType.dBm: chanN = 405; break;
                        case UnitType.dBmV: chanN = 406; break;
                        case UnitType.dBuV: chanN = 407; break;
                    }
                    result.Parameters.Add(new NamedParameter(411, name + Resources.I3Pulses, N, time));
                    break;
                case ChannelModeType.RF:
                    name = Resources.I3RFCT + ", ";
                    // The RF code ignores the unit, but the energy label below still includes the
                    // unit's text.
                    chanN = 408;
                    result.Parameters.Add(new NamedParameter(412, name + Resources.I3Pulses, N, time));
                    break;
            }

            // The energy label reuses the prefix set in the switch; name stays empty only for
            // None, which this check excludes.
            if (type != ChannelModeType.None)
                result.Parameters.Add(new NamedParameter(chanN, name + Resources.I3Energy + ", " + GetUnit(unit), E, time));
        }
        /// <summary>
        /// These four predicates group the channel kinds: SA and SE are acoustic, TA and TE are
        /// TEV, RF stands alone. The unit and measure-type helpers below rely on the same grouping.
        /// </summary>
        public static bool IsAcoustic(ChannelModeType type)
        {
            return type == ChannelModeType.SA || type == ChannelModeType.SE;
        }
        public static bool IsTEV(ChannelModeType type)
        {
            return type == ChannelModeType.TA || type == ChannelModeType.TE;
        }
        public static bool IsRFCT(ChannelModeType type)
        {
            return type == ChannelModeType.RF;
        }
        public static bool IsNone(ChannelModeType type)
        {
            return type == ChannelModeType.None;
        }
        private static MeasureType GetMeasureType(params ChannelModeType[] modes)
        {
            // Priority is acoustic, then TEV, then RF, regardless of the order of modes. With all
            // None it falls back to Acoustyc, so a header with an unmapped channel mode still
            // reports an acoustic measurement.
            if (modes.Any(m => m == ChannelModeType.SE || m == ChannelModeType.SA))
                return MeasureType.Acoustyc;
            if (modes.Any(m => m == ChannelModeType.TE || m == ChannelModeType.TA))
                return MeasureType.TEV;
            if (modes.Any(m => m == ChannelModeType.RF))
                return MeasureType.HF;
            return MeasureType.Acoustyc;
        }

        public static string RemoveDiacritics(string s)
        {
            // Decomposes to Unicode form D and then removes only characters that char.IsControl
            // reports, such as embedded NULs. Combining marks produced by the decomposition stay
            // in the result.
            string normalizedString = s.Normalize(NormalizationForm.FormD);
            return new string(normalizedString.Where(c => !char.IsControl(c)).ToArray());
        }

        public IEnumerable<string> GetHintLines(DeviceMeasurement measurement)
        {
            // Yields the trimmed, non-empty, backslash-separated parts of the last RFID nameplate.
            // It yields nothing when there is no header or the nameplate is null or empty. For
            // example, text reading "Sub A\ Cell 5" yields "Sub A" and "Cell 5".
            var data = GetHeader(measurement);
            if (data == null) { yield break; }
            if (data.setup.lastRFID.Nameplate == null || data.setup.lastRFID.Nameplate.Length == 0)
                yield break;

            // The nameplate bytes are decoded as Windows-1251 here and in GetFolderToSave, so both
            // methods work on the same text.
            var encoding = Encoding.GetEncoding(1251);
            // Trim removes whitespace but not NULs; any NULs left in a part are stripped
            // afterwards by RemoveDiacritics.
            foreach (var x in encoding.GetString(data.setup.lastRFID.Nameplate).Split('\\').Select(l => l.Trim()))
                if (!string.IsNullOrEmpty(x))
                    yield return RemoveDiacritics(x);
        }
        #region helpers
        /// <summary>
        /// Maps a unit to its display label. Quantity gets the count label and any unlisted unit
        /// gets an empty string.
        /// </summary>
        private static string GetUnit(UnitType type)
        {
            switch (type)
            {
                case UnitType.dBm: return Resources.I3Unit_dBm;
                case UnitType.dBmV: return Resources.I3Unit_dBmV;
                case UnitType.dBuV: return Resources.I3Unit_dBuV;
                case UnitType.mW: return Resources.I3Unit_mWs;
                case UnitType.uW: return Resources.I3Unit_uWs;
                case UnitType.Quantity: return Resources.I3Q;
                default: return "";
            }
        }
        /// <summary>
        /// Picks the unit from channel kind and unit mode first, then its label; for example, (TE,
        /// mWuWdBm) gives mW and the mW label.
        /// </summary>
        public static string GetUnit(ChannelModeType type, UnitModeType unitMode)
        {
            return GetUnit(GetUnitType(type, unitMode));
        }
        /// <summary>
        /// right selects the second channel. The single-channel modes Light and Tev leave the right
        /// side None, and RFCT puts RF on both sides. Every other mode gives None on both sides,
        /// including RF1 and RF16, which Show also handles.
        /// </summary>
        public static ChannelModeType ModeToChannel(bool right, DeviceChannelMode channelMode)
        {
            switch (channelMode)
            {
                case DeviceChannelMode.Light:
                    return right ? ChannelModeType.None : ChannelModeType.SA;
                case DeviceChannelMode.SAKU:
                    return right ? ChannelModeType.SE : ChannelModeType.SA;
                case DeviceChannelMode.Tev:
                    return right ? ChannelModeType.None : ChannelModeType.TA;
                case DeviceChannelMode.TASKU:
                    return right ? ChannelModeType.TE : ChannelModeType.TA;
                case DeviceChannelMode.RFCT:
                    return ChannelModeType.RF;
                default:
                    return ChannelModeType.None;
            }
        }
        /// <summary>
        /// Example: acoustic with None_ gives dBuV and TEV with None_ gives dBmV. A TEV or acoustic
        /// channel whose unit mode is not one of the three listed falls through the later checks
        /// and ends at dBm, as None does. RF is always dBmV.
        /// </summary>
        private static UnitType GetUnitType(ChannelModeType type, UnitModeType unitMode)
        {
            if (IsTEV(type))
            {
                switch (unitMode)
                {
                    case UnitModeType.mWuWdBm: return UnitType.mW;
                    case UnitModeType.uWmWdB: return UnitType.dBm;
                    case UnitModeType.None_: return UnitType.dBmV;
                }
            }
            if (IsAcoustic(type))
            {
                switch (unitMode)
                {
                    case UnitModeType.mWuWdBm: return UnitType.uW;
                    case UnitModeType.uWmWdB: return UnitType.dBm;
                    case UnitModeType.None_: return UnitType.dBuV;
                }
            }
            if (IsRFCT(type))
                return UnitType.dBmV;
            return UnitType.dBm;
        }

        /// <summary>
        /// Seven rows of three values, with the first column ascending from 300 to 50000. The table
        /// is public and static, so it is indexed as Thresholds[row, column] without an instance.
        /// </summary>
        public static readonly int[,] Thresholds = new int[,] { { 300, 15, 12 }, { 600, 24, 16 }, { 1200, 28, 20 }, { 3000, 36, 23 }, { 7000, 42, 25 }, { 20000, 44, 28 }, { 50000, 48, 33 } };

        #endregion

        /// <summary>
        /// Overloads the static GetHeader by parameter type and returns the tab title for a channel
        /// kind. None and any other unlisted kind get the no-channel title.
        /// </summary>
        string GetHeader(ChannelModeType type)
        {
            switch (type)
            {
                case ChannelModeType.SA: return Resources.I3ChannelAcoIn;
                case ChannelModeType.SE: return Resources.I3ChannelAcoEx;
                case ChannelModeType.TA: return Resources.I3ChannelTEVIn;
                case ChannelModeType.TE: return Resources.I3ChannelTEVEx;
                case ChannelModeType.RF: return Resources.I3RFCT;
                default: return Resources.I3ChannelNone;
            }
        }

        /// <summary>
        /// Отображение измерений
        /// </summary>
        /// <param name="parent">Контент-контрол, в котором показывается первый контрол</param>
        /// <param name="measurement">Показываемые измерения</param>
        public bool Show(ContentControl parent, DeviceMeasurement measurement, DeviceFolder callerFolder)
        {
            // When the caller folder qualifies under CanShowFolder, the whole folder is shown
            // through a MaxValuesControl and this measurement is ignored. A MaxValuesControl
            // already in parent is reused.
            if (CanShowFolder(callerFolder))
            {
                var maxValuesControl = parent.Content as MaxValuesControl;
                bool isNew = true;
                if (maxValuesControl == null)
                {
                    // Displaced content is disposed when it implements IDisposable, before the new
                    // control replaces it.
                    if (parent.Content is IDisposable)
                        ((IDisposable)parent.Content).Dispose();
                    maxValuesControl = new MaxValuesControl();
                    parent.Content = maxValuesControl;
                    isNew = false;
                }
                // StartLoad runs on both paths. Reset follows it only when an existing control was
                // reused, because isNew stays true only in that case.
                maxValuesControl.StartLoad(callerFolder);
                if (isNew)
                    maxValuesControl.Reset();
                return true;
            }

            // From here a single measurement is shown. If data is null, no channels or matrix are
            // built and the method ends by clearing parent and returning false.
            stParameters data = GetHeader(measurement);
            // The type 3 block holds the phase-resolved amplitude matrix; it is used only when a
            // header also exists.
            DeviceMeasurement.Block blockPD = measurement.Blocks.
                FirstOrDefault(b => b.Type == 3);
            // Slot 0 is the left channel and slot 1 the right, matching ModeToChannel's right flag
            // and the header arrays E, N, A and B.
            I3Channel[] chans = new I3Channel[2];

            var mode1 = data != null ? ModeToChannel(false, data.setup.channelMode) : ChannelModeType.None;
            var mode2 = data != null ? ModeToChannel(true, data.setup.channelMode) : ChannelModeType.None;

            if (data != null)
            {
                for (int i = 0; i < 2; i++)
                {
                    // Sample blocks are taken by position, Blocks[1] for channel 0 and Blocks[2]
                    // for channel 1, whatever their types. A missing block adds no points to that
                    // channel.
                    DeviceMeasurement.Block block = i + 1 < measurement.Blocks.Count ? measurement.Blocks[i + 1] : null;
                    ChannelModeType mode = ModeToChannel(i > 0, data.setup.channelMode);
                    // Acoustic channels use the AC frequency and every other kind uses the TEV
                    // one; both are converted from kHz with the factor 1000.
                    chans[i] = new I3Channel
                    {
                        Frequency = IsAcoustic(mode) ? data.ACkHz * 1000 : data.TEVkHz * 1000,
                        Energy = data.E[i],
                        Number = data.N[i],
                    };

                    if (block != null)
                    {
                        byte[] bytes = block.GetData();
                        int k = 0;

                        // The samples are read in two passes. The first finds the largest
                        // calibrated value; the second scales every value so that this maximum
                        // maps to the channel energy E[i].
                        float max = float.MinValue;

                        for (int j = 0; j + 1 < bytes.Length; j += 2)
                        {
                            // BitConverter reads each 2-byte sample in machine byte order, and the
                            // j + 1 bound skips an odd trailing byte.
                            float t = BitConverter.ToUInt16(bytes, j);
                            // Linear per-channel calibration: value = raw * A[i] + B[i].
                            t = (t * data.A[i]) + data.B[i];
                            if (t > max)
                                max = t;
                        }
                        for (int j = 0; j + 1 < bytes.Length; j += 2)
                        {
                            float t = BitConverter.ToUInt16(bytes, j);
                            t = (t * data.A[i]) + data.B[i];

                            // Example: with A = 0.5, B = 0 and E = 10, raw samples 10 and 40
                            // calibrate to 5 and 20. Max is 20, so the stored points become 2.5
                            // and 10.
                            t = t * data.E[i] / max;

                            // NaN results are dropped, and k advances only for kept points, so
                            // point indices stay contiguous.
                            if (double.IsNaN(t) == false)
                                chans[i].Points.Add(new BaseI3IPoint(t, k++, (float)chans[i].Frequency, chans[i]));
                        }
                    }
                }
            }

            // p11 records that a matrix view was built, which keeps the blank summary control from
            // replacing it when no channel has points.
            bool p11 = false;
            List<Control> controls = new List<Control>();
            if (blockPD != null && data != null)
            {
                p11 = true;
                byte[] bytes = blockPD.GetData();
                // The matrix is phase_cells rows by ampl_cells columns of ushort, and BlockCopy
                // fills it row by row. It copies the smaller of the block and the array size, so a
                // short block leaves the trailing cells zero and a long block is cut.
                ushort[,] arr = new ushort[data.Prpd.phase_cells, data.Prpd.ampl_cells];
                Buffer.BlockCopy(bytes, 0, arr, 0, Math.Min(bytes.Length, Buffer.ByteLength(arr)));
                // The colour scale runs from 0 to the first E_MAX entry, whichever channel the
                // matrix belongs to.
                var matrix = new SimplePDMatrix(data.Prpd.phase_cells, data.Prpd.ampl_cells)
                {
                    Min = 0,
                    Max = data.E_MAX[0]
                };
                for (int i = 0; i < data.Prpd.phase_cells; i++)
                {
                    for (int j = 0; j < data.Prpd.ampl_cells; j++)
                    {
                        matrix.Matrix[i, j] = arr[i, j];
                    }
                }
                string title = string.Empty;
                // The units label follows the channel mode: the acoustic modes show dbUv, the TEV
                // modes dbMv, and the RF modes or any other mode leave it empty.
                switch (data.setup.channelMode)
                {
                    case DeviceChannelMode.SAKU: title = Resources.dbUv; break;
                    case DeviceChannelMode.TASKU: title = Resources.dbMv; break;
                    case DeviceChannelMode.Light: title = Resources.dbUv; break;
                    case DeviceChannelMode.Tev: title = Resources.dbMv; break;
                    case DeviceChannelMode.RFCT: break;
                    case DeviceChannelMode.RF1: break;
                    case DeviceChannelMode.RF16: break;
                }
                SimpleMatrixPrpd prpd = new SimpleMatrixPrpd() { Units = title };
                
                prpd.ItemsSource = matrix;
                // Tag becomes the tab header when more than one control is produced.
                prpd.Tag = JalvaRel.Server.Diagnostic.Tools.Properties.Resources.APHView;
                controls.Add(prpd);
            }
        
            // One channel with points is enough to build the two-channel control. data is non-null
            // here, because chans is filled only when a header exists.
            if (chans.Any(c =>
                c != null &&
                c.Points != null &&
                c.Points.Count > 0))
            {
                AcoTevPdControl a = new AcoTevPdControl();
                a.E1 = data.E[0];
                a.E2 = data.E[1];
                a.N1 = data.N[0];
                a.N2 = data.N[1];
                a.U1 = GetUnit(mode1, data.setup.unitMode);
                a.U2 = GetUnit(mode2, data.setup.unitMode);
                a.H1 = GetHeader(mode1);
                a.H2 = GetHeader(mode2);
                // C1 and C2 are 1 for TEV or RF channels and 0 for acoustic or None channels.
                if (IsTEV(mode1))
                    a.C1 = 1;
                else if (IsRFCT(mode1))
                    a.C1 = 1;
                else
                    a.C1 = 0;

                if (IsTEV(mode2))
                    a.C2 = 1;
                else if (IsRFCT(mode2))
                    a.C2 = 1;
                else
                    a.C2 = 0;


                // A None channel gets a collapsed tab and no items source, even though its chans
                // slot was filled above.
                if (mode1 != ChannelModeType.None)
                {
                    a.ItemsSource1 = chans[0].Points;
                    a.Tab1Visible = Visibility.Visible;
                }
                else
                {
                    a.Tab1Visible = Visibility.Collapsed;
                }
                if (mode2 != ChannelModeType.None)
                {
                    a.ItemsSource2 = chans[1].Points;
                    a.Tab2Visible = Visibility.Visible;
                }
                else
                {
                    a.Tab2Visible = Visibility.Collapsed;
                }

                a.Tag = Resources.Source;
                controls.Add(a);
            }
            else
            if (!p11 && data != null)
            {
                // Reached with a header but with no channel points and no matrix. parent then gets
                // a summary of E, N, units and titles, and the method returns false before the tab
                // logic.
                I3BlankMeasureControl blank = new I3BlankMeasureControl()
                {
                    E1 = data.E[0],
                    E2 = data.E[1],
                    N1 = data.N[0],
                    N2 = data.N[1],
                    U1 = GetUnit(mode1, data.setup.unitMode),
                    U2 = GetUnit(mode2, data.setup.unitMode),
                    H1 = GetHeader(mode1),
                    H2 = GetHeader(mode2),
                };
                // The pulse-count field of a None channel is collapsed.
                if (mode1 != ChannelModeType.None)
                    blank.N1Visible = Visibility.Visible;
                else
                    blank.N1Visible = Visibility.Collapsed;
                if (mode2 != ChannelModeType.None)
                    blank.N2Visible = Visibility.Visible;
                else
                    blank.N2Visible = Visibility.Collapsed;
                parent.Content = blank;
                return false;
            }
            // A single control is shown directly, so its Tag is not used as a header.
            if (controls.Count == 1)
            {
                parent.Content = controls[0];
                return true;
            }
            else if (controls.Count > 1)
            {
                // Several controls, matrix first and then channels, go into tabs headed by their
                // Tag. The selected tab is bound two-way to SelectedIndex on this browser, so a
                // TabControl built later by the same instance starts on the last selected tab.
                TabControl ctrl = new TabControl();
                foreach (var c in controls)
                {
                    ctrl.Items.Add(new TabItem() { Header = c.Tag, Content = c });
                }
                ctrl.SetBinding(Selector.SelectedIndexProperty, new Binding("SelectedIndex") { Source = this, Mode = BindingMode.TwoWay });
                parent.Content = ctrl;
                return true;
            }
            // Nothing could be built, so parent is cleared.
            parent.Content = null;
            return false;
        }

        /// <summary>
        /// Backing value for the tab binding in Show. It raises no change notification, so the
        /// binding reads it only when a TabControl is created and writes it back on each selection.
        /// </summary>
        public int SelectedIndex
        {
            get;
            set;
        }

        public T GetData<T>(Privilix.Portable.DataModel.DeviceMeasurement measurement)
        {
            // Returns the default of T for every measurement and type.
            return default(T);
        }
        /// <summary>
        /// Only showing a single measurement and group display are supported; every other action
        /// returns false.
        /// </summary>
        public bool SupportsAction(DeviceAction mode)
        {
            switch (mode)
            {
                case DeviceAction.MeasureShow:
                case DeviceAction.MeasureGroupDisplay:
                    return true;

                default:
                    return false;
            }
        }

        private static string GetString(string source)
        {
            // Returns the text before the first NUL, or the text after one leading NUL when the
            // first part is empty. For example, "A\0B" gives "A", "\0B\0" gives "B", and "\0\0B"
            // gives an empty string. Input without any NUL is returned unchanged.
            if (source.Contains("\0"))
            {
                var s = source.Split('\0');
                if (s.Length > 0 && !string.IsNullOrEmpty(s[0]))
                    return s[0];
                else if (s.Length > 1 && string.IsNullOrEmpty(s[0]) && !string.IsNullOrEmpty(s[1]))
                    return s[1];
                else
                    return string.Empty;

            }
            else
                return source;
        }

        /// <summary>
        /// Определяет папку, в которую нужно сохранить измерения
        /// </summary>
        /// <param name="rootFolder">Текущая папка</param>
        /// <returns>Папка-назначение</returns>
        public DeviceFolder GetFolderToSave(DeviceFolder rootFolder, DeviceMeasurement measurement)
        {
            // Any exception during nameplate parsing or folder lookup falls back to returning the
            // folder that was passed in.
            try
            {
                DeviceFolder masterFolder = null;
                // Saving targets the nearest folder whose FOLDERTYPE is 1, either rootFolder
                // itself or the first matching ancestor. Without one, rootFolder is returned
                // unchanged.
                if (rootFolder.GetAttribute("FOLDERTYPE") != "1")
                {
                    masterFolder = rootFolder.GetAttributeUpFolder("FOLDERTYPE", "1");
                    if (masterFolder == null)
                        return rootFolder;
                    rootFolder = masterFolder;
                }

                var data = GetHeader(measurement);
                if (data == null) { return rootFolder; }

                List<string> folders = new List<string>();
                // The text up to the first NUL (see GetString) is split on backslashes. Remaining
                // NULs are removed before trimming, and empty parts are dropped.
                foreach (var x in GetString(Encoding.GetEncoding(1251).GetString(data.setup.lastRFID.Nameplate)).Split('\\').Select(l => l.Replace("\0", string.Empty).Trim()))
                    if (!string.IsNullOrEmpty(x))
                        folders.Add(x);

                // Exactly two parts are required: the route name and a slash-separated point path.
                // For example, "Plant\Hall/Panel 2" gives route "Plant" and path segments "Hall"
                // and "Panel 2".
                if (folders.Count != 2)
                    return rootFolder;

                var route = new JalvaRel.Server.Routes.Route() { Name = folders[0] };
                var lastpoint = route.CheckPoint(Regex.Split(folders[1], "/"), 1);
                // An empty point list after CheckPoint leaves the master folder as the target.
                if (route.Points.Count == 0)
                    return rootFolder;


                Privilix.Portable.DataModel.DeviceFolder r = null;

                // CheckRoute resolves the route folder under the master folder. The folder is
                // marked with ROUTE = 1, and attributes are saved only when that mark was missing.
                r = DeviceFolder.CheckRoute(route, null, rootFolder);
                if (string.IsNullOrEmpty(r.GetAttribute("ROUTE")))
                {
                    r.AddAttribute("ROUTE", "1");
                    r.SaveAttributes();
                }

                List<Tuple<RoutePoint, DeviceFolder>> points = new List<Tuple<RoutePoint, DeviceFolder>>();


                // The last point gets the default 3I parameter list with entries 1 to 3 replaced.
                // Entry 1 is the name of the enum value one below the header's channel mode;
                // entries 2 and 3 are the warning and alarm thresholds as text.
                lastpoint.Parameters = RoutePointParamList.Default3I();
                lastpoint.Parameters[1] = (((DeviceChannelMode)((byte)data.setup.channelMode - 1))).ToString();
                lastpoint.Parameters[2] = data.setup.thresholds.warning.ToString();
                lastpoint.Parameters[3] = data.setup.thresholds.alarm.ToString();

                DeviceFolder.AddPointFolder(points, r, route.Points[0]);
                // The target is the first collected pair whose route point has no sub-points. If
                // there is none, the master folder is used.
                var point = points.FirstOrDefault(d => d.Item1.Subs.Count == 0);

                if (point == null)
                    return rootFolder;
                return point.Item2;
            }
            catch
            {
                return rootFolder;
            }
        }




        /// <summary>
        /// Показывает, можно ли открыть папку с измерениями для этого типа
        /// </summary>
        /// <param name="folder">Папка с измерениями</param>
        public bool CanShowFolder(DeviceFolder folder)
        {
            // A folder qualifies only when it is not null, GetAllFolders returns more than one
            // folder, and at least one of them holds a measurement.
            if (folder == null) return false;
            var folders = folder.GetAllFolders();
            if (folders.Count() > 1)
            {
                return folders.SelectMany(f => f.Measures).Any();
            }
            return false;
        }

        public bool CanBeReplaced(MeasureInfo oldInfo, MeasureInfo newInfo, DeviceFolder oldFolder, DeviceFolder newFolder, object content)
        {
            // Only the new folder decides, by the same rule as Show; the infos, the old folder and
            // the content are not consulted.
            return CanShowFolder(newFolder);
        }

        /// <summary>
        /// Показывает, считается ли измерение пустым. 
        /// Измерение считается пустым, если оно не содержит значимых данных, но содержит файлы с сообщениями.
        /// </summary>
        /// <param name="measurement">Измерение</param>
        /// <returns>true если измерение считается пустым, false - в противном случае</returns>
        public bool IsEmpty(DeviceMeasurement measurement)
        {
            // No measurement is ever reported as empty.
            return false;
        }
        /// <summary>
        /// Показать диалог настроек для точки маршрута указанного измерения
        /// </summary>
        public bool? ShowRoutePointSessings(Window parent, RoutePoint point, string title)
        {
            // The dialog is owned by parent, and its nullable result is passed through unchanged.
            RoutePointSettings settings = new RoutePointSettings(point) { Owner = parent, Title = title };
            return settings.ShowDialog();
        }
        #region Методы и свойства IAdditionalMeasureInfoParser
        /// <summary>
        /// Определяет, какие из папок содержат измерения 3I с незаполненными реквизитами панели (на момент отправки пакета в предыдущую версию), в связи с чем существует необходимость обновления их составных частей.
        /// </summary>
        /// <param name="folders">Коллекция папок-кандидатов для обновления.</param>
        /// <returns>Коллекция папок-кандидатов для обновления.</returns>
        public IEnumerable<DeviceFolder> HaveToUpdateRoutes(IEnumerable<DeviceFolder> folders)
        {
            // Always returns a new empty list, so no folder is flagged for update.
            return new List<DeviceFolder>();
        }
        /// <summary>
        /// Возвращает интерфейс обработчика того прогресса, который отображается внутри единственного измерения, а не родительских папок.
        /// </summary>
        /// <returns>Интерфейс обработчика того прогресса, который отображается внутри единственного измерения, а не родительских папок.</returns>
        public Privilix.Portable.DataModel.IDeviceSingleProgress GetSingleProgressHandler()
        {
            // Callers always get null, meaning there is no per-measurement progress handler.
            return null;
        }
        #endregion

        /// <summary>Получает значение, показывающее, совместимы ли типы указанных измерений для трендов.</summary>
        /// <param name="x">Первый тип.</param>
        /// <param name="y">Второй тип.</param>
        /// <returns>Значение, показывающее, совместимы ли типы указанных измерений для трендов.</returns>
        public virtual bool MeasureTypesTrendCompatible(MeasureType x, MeasureType y)
        {
            // No pair of measure types counts as trend-compatible, not even two identical ones;
            // derived classes can override this.
            return false;
        }
        /// <summary>
        /// Получает коллекцию групп именованных параметров.
        /// </summary>
        /// <returns>Коллекция групп именованных параметров.</returns>
        public virtual List<NamedParameterGroup> GetNamedParameterGroups()
        {
            // Returns null rather than an empty list.
            return null;
        }

        public List<uint> GetActualEnabledChannels(MeasureInfo measurement)
        {
            // Returns null for every measurement rather than a list of channels.
            return null;
        }

    }
}
