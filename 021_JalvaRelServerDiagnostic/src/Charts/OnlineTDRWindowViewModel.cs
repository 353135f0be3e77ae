/*
 * Shows the reader's selected channel as a heat map of pulse amplitude against phase, and analyses
 * the reflected (TDR) waveforms that an IMonitoringDataReader delivers. Each new TDR event goes to
 * a worker task that sorts pulses by Id into FixedPulseGroupDivider accumulators. ProcessTdr then
 * runs CWT processing on the largest groups and passes the results to the UI thread, where
 * SyncDevided updates PulseGroups and the selected group drives BeginDisplay and AutoAnalysis. A
 * 2.5-second timer rebuilds the heat map from PrpdBuffer, and two draggable rectangles on the plot
 * are copied into Reader.TdrControl.Areas. GetPlotModel must run before the first RedrewPRPD,
 * because UpdatePrpd writes into the series and annotations it creates.
 */
using JalvaRel.Data;
using JalvaRel.Data.CommonDataModel;
using JalvaRel.Data.RFM;
using JalvaRel.Data.IXVANOR;
using JalvaRel.Filtering;
using FirFilterSettings = JalvaRel.Devices.TDMM4V3.FirFilterSettings;
using JalvaRel.IO.F73;
using JalvaRel.Location;
using JalvaRel.Server.Diagnostic.Tools.Properties;
using netExtensionLib.Wavelet.Utils;
using netExtensionLib.Xml;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Timer = System.Timers.Timer;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// Contains logic for TDR context window.
    /// </summary>
    public class OnlineTDRWindowViewModel : INotifyPropertyChanged, IDisposable
    {

        #region Construcotr

        /// <summary>
        /// Culture of the thread that constructed the view model, captured once and kept for the
        /// instance's lifetime.
        /// </summary>
        private readonly CultureInfo _culture;

        /// <summary>
        /// Allocates new instance of the <see cref="OnlineTDRWindowViewModel"/> class. Used for plotting.
        /// </summary>
        /// <param name="dispatcher">Dispatcher of UI thread thread.</param>
        /// <param name="reader">Reader to get data.</param>
        /// <param name="buffer">Buffer for drawing prpd model.</param>
        /// <param name="allowUseDefaultConfig">Значение, определяющее разрешение на запись конфигурации по умолчанию в базу.</param>
        public OnlineTDRWindowViewModel(Dispatcher dispatcher, IMonitoringDataReader reader, MonitorDataBuffer buffer, bool allowUseDefaultConfig)
        {
            // Captured first, before any worker task or timer thread can run code belonging to
            // this instance.
            _culture = Thread.CurrentThread.CurrentCulture;
            Dispatcher = dispatcher;
            Reader = reader;
            // From here on, TDR events can arrive on the reader's thread even before the window
            // shows anything; Dispose removes this handler.
            Reader.NewTdr += Reader_NewDataObtained;
            PrpdBuffer = buffer;
            // The timer is only wired here and is not started; PrpdTimerHandler restarts it in its
            // finally block, so periodic redraws begin after the first RedrewPRPD call.
            _prpdTimer.Elapsed += PrpdTimerHandler;
            // LoadLocationTree swallows every exception and returns null, so Tree can be null;
            // SaveDatabase checks for that, and SelectElements failures are caught by
            // AutoAnalysis.
            Tree = LoadLocationTree((uint)reader.SelectedChannel, allowUseDefaultConfig);
            // This is the same factor mapping HandleUpsample uses, but accumulators and buffer are
            // not cleared here because nothing has been collected yet.
            if (Upsample)
            {
                Reader.UpsampleTdr = 4;
            }
            else
            {
                Reader.UpsampleTdr = 1;
            }
        }

        #endregion

        #region Base

        private string _title;

        private bool _isBusy;

        /// <summary>
        /// Gets the dispatcher of the UI thread.
        /// </summary>
        public Dispatcher Dispatcher
        {
            get;
        }

        /// <summary>
        /// Gets the title of the window.
        /// </summary>
        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                OnPropertyChanged("Title");
            }
        }

        /// <summary>
        /// Returns prpd buffer.
        /// </summary>
        public MonitorDataBuffer PrpdBuffer
        {
            get;
        }

        /// <summary>
        /// Indicates wether data is opening.
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                // IsReady is derived from this flag, so both notifications are raised from this
                // one setter.
                _isBusy = value;

                OnPropertyChanged("IsBusy");
                OnPropertyChanged("IsReady");
            }
        }

        /// <summary>
        /// Indicates wether data is ready to use.
        /// </summary>
        public bool IsReady
        {
            get { return !IsBusy; }
        }

        /// <summary>
        /// Rebuilds PRPD.
        /// </summary>
        public void RedrewPRPD()
        {
            // Runs the timer handler once on the thread pool; since the handler restarts
            // _prpdTimer in its finally block, the first call also switches on the 2.5-second
            // automatic refresh. The null event args are never read.
            Task.Factory.StartNew(() =>
            {
                PrpdTimerHandler(_prpdTimer, null);
            });
        }

        #endregion

        #region Plot

        /// <summary>
        /// Amplitude axis; its range is not fixed, it follows the heat map's Y0/Y1 that SetMinMax
        /// sets in millivolts.
        /// </summary>
        LinearAxis YAxis;

        HeatMapSeries _heatmap;

        LineSeries _sin;

        /// <summary>
        /// Number of phase bins across 0–360°; the live heat map and every snapshot table use this
        /// same size, so 360° maps onto indices 0..255.
        /// </summary>
        private const int MX = 256;

        /// <summary>
        /// Number of amplitude bins; amplitudes from -max to +max map onto indices 0..95, so index
        /// 0 is the most negative value.
        /// </summary>
        private const int MY = 96;

        /// <summary>
        /// Gets model to draw.
        /// </summary>
        public PlotModel Model { get; private set; }

        /// <summary>
        /// Calculates and returns PRPD plot.
        /// </summary>
        /// <returns>Plot model.</returns>
        public PlotModel GetPlotModel()
        {
            // Builds a new model and replaces Model and the shared _heatmap, _sin and rectangle
            // fields, so the timer and mouse code always work on the latest model. Each call
            // subscribes its own handlers on the model it creates.
            var model = new PlotModel()
            {
                Background = OxyColors.Transparent
            };
            // Hidden colour axis for the heat map; with Minimum 0.01 and a transparent LowColor,
            // cells that hold no pulses (count 0) are not drawn, and any count in the map is
            // coloured from the 64-entry palette.
            var axis = new LinearColorAxis();

            axis.Position = AxisPosition.None;
            axis.Palette = PRPDControl.GetPalette(64);
            axis.HighColor = OxyColors.DarkRed;
            axis.LowColor = OxyColors.Transparent;
            axis.Minimum = 0.01;
            axis.IsAxisVisible = false;
            axis.TitleFontSize = 1;
            axis.TitleColor = OxyColors.Transparent;
            model.Axes.Add(axis);

            YAxis = new LinearAxis();
            YAxis.TickStyle = TickStyle.Inside;
            YAxis.Position = AxisPosition.Left;
            YAxis.MajorGridlineStyle = LineStyle.Solid;
            YAxis.MinorGridlineStyle = LineStyle.Solid;
            YAxis.MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211);
            // Title says millivolts because SetMinMax multiplies the amplitude range by 1000
            // before it assigns it to the heat map.
            YAxis.Title = Resources.Amplitude + ", " + Resources.mV;
            model.Axes.Add(YAxis);

            // Phase axis pinned to 0–360 with ticks every 90°; UpdatePlotParameters resets it
            // whenever zooming or panning moves it off that range.
            var axisx = new LinearAxis();
            axisx.MajorGridlineStyle = LineStyle.Solid;
            axisx.MinorGridlineStyle = LineStyle.Solid;
            axisx.MinorGridlineColor = OxyColor.FromArgb(128, 211, 211, 211);
            axisx.Position = AxisPosition.Bottom;
            axisx.AxisTitleDistance = 0;
            axisx.Title = Resources.Phase;
            axisx.TickStyle = TickStyle.Inside;
            axisx.Minimum = 0;
            axisx.Maximum = 360;
            axisx.MajorStep = 90;
            axisx.MinorStep = 45;
            axisx.StringFormat = "#°";
            model.Axes.Add(axisx);

            // Cells are centred on X0..X1 and Y0..Y1; the 0..1 Y range is only a starting value
            // until SetMinMax replaces it with the symmetric millivolt range of the data.
            _heatmap = new HeatMapSeries
            {
                Interpolate = false,
                CoordinateDefinition = HeatMapCoordinateDefinition.Center,
                Data = new double[MX, MY],
                X0 = 0,
                X1 = 360,
                Y0 = 0,
                Y1 = 1
            };

            // Blue rectangle for the negative trigger area; SetMinMax first places it over 0–180°
            // at the bottom of the range, and the mouse handlers let the user reshape it.
            _areaNeg = new RectangleAnnotation
            {
                Fill = OxyColor.FromAColor(128, OxyColors.DodgerBlue),
                Layer = AnnotationLayer.AboveSeries
            };
            // Pink rectangle for the positive trigger area, first placed over 180–360° at the top
            // of the range.
            _areaPos = new RectangleAnnotation
            {
                Fill = OxyColor.FromAColor(128, OxyColors.Pink),
                Layer = AnnotationLayer.AboveSeries
            };

            model.Annotations.Add(_areaNeg);
            model.Annotations.Add(_areaPos);

            // The heat map is added before the sine line, so the line is drawn on top of it; the
            // rectangles sit above both because of AboveSeries.
            model.Series.Add(_heatmap);

            // sin

            _sin = new LineSeries()
            {
                Color = OxyColors.DodgerBlue,
                StrokeThickness = 1
            };

            // Reference sine wave; SetMinMax fills it with 360 points that span the current
            // amplitude range.
            model.Series.Add(_sin);

            // Updated keeps the X axis pinned; the mouse handlers implement dragging of the two
            // trigger rectangles.
            model.Updated += Model_Updated;
            model.MouseDown += Model_MouseDown;
            model.MouseMove += Model_MouseMove;
            model.MouseUp += Model_MouseUp;

            Model = model;

            return model;
        }

        /// <summary>
        /// Ends a drag that Model_MouseDown started. The rectangle is copied to the reader only on
        /// release, so moving the mouse never clears the accumulators on each step.
        /// </summary>
        private void Model_MouseUp(object sender, OxyMouseEventArgs e)
        {
            if (_nearest != null)
            {
                SyncAreas();
                _nearest = null;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Gets or sets value indicating wether grouping for flipping pulse is on.
        /// </summary>
        public bool GroupPulses
        {
            // Stored in application settings so it persists across sessions; changing it clears
            // the accumulators because every later AddPulse call receives this flag.
            get { return Settings.Default.GroupPulses; }
            set
            {
                if (Settings.Default.GroupPulses == value)
                    return;
                Settings.Default.GroupPulses = value;
                OnPropertyChanged("GroupPulses");

                ClearAccumulator();
            }
        }

        /// <summary>
        /// Gets the visibility state of the snapshot button.
        /// </summary>
        public Visibility SaveVisible
        {
            get
            {
                // The snapshot button is hidden while no save path is configured, because Snapshot
                // writes under that path.
                if (string.IsNullOrEmpty(LocationShematicDatabase.SavePath))
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    return Visibility.Visible;
                }

            }
        }

        /// <summary>
        /// Does snapshot.
        /// </summary>
        public void Snapshot(string comment = null)
        {
            // Writes every buffered channel as a compressed measurement file "<ticks>.ms" under
            // the save path, plus an optional "<ticks>.txt" with the comment. Returns without
            // writing anything when PrpdBuffer holds no channels.
            if (!Directory.Exists(LocationShematicDatabase.SavePath))
            {
                Directory.CreateDirectory(LocationShematicDatabase.SavePath);
            }
            // Per channel: Item1 holds the unblocked pulses as amplitude/phase, Item2 the channel
            // descriptor, Item3 the mean PDI and Item4 the mean Q02 over the buffer entries that
            // have pulses.
            Dictionary<uint, Tuple<List<PrpdData>, JalvaRel.Data.IXVANOR.MonitorData, double, double>> monitorData = new Dictionary<uint, Tuple<List<PrpdData>, JalvaRel.Data.IXVANOR.MonitorData, double, double>>();
            foreach (var channelBufferf in PrpdBuffer.Items)
            {
                double pdiAvrg = 0;
                double q02Avrg = 0;
                int cnt = 0;
                List<PrpdData> ampPhase = new List<PrpdData>();
                var descriptor = PrpdBuffer.Descriptor.Data.FirstOrDefault(j => j.Channel == channelBufferf.Key);
                // Only entries with at least one pulse count toward the averages; for example, two
                // such entries with PDI 2 and 4 give a mean of 3. Blocked pulses are dropped from
                // the table, but their entry still counts.
                foreach (var mdi in channelBufferf.Value.Where(j => j.Value.Pulses.Count > 0))
                {
                    ampPhase.AddRange(mdi.Value.Pulses.Where(j => !j.IsBlocked).Select(j => new PrpdData()
                    {
                        Amp = j.ActualAmplitude,
                        Phase = PrpdBuffer.Descriptor.GetPhase(j.Phase, descriptor)
                    }));
                    pdiAvrg += mdi.Value.PDI;
                    q02Avrg += mdi.Value.Q02();
                    cnt++;
                }
                // When no entry had pulses the averages stay 0, so nothing is divided by zero.
                if (cnt > 0)
                {
                    pdiAvrg /= cnt;
                    q02Avrg /= cnt;
                }
                if (!monitorData.ContainsKey(channelBufferf.Key))
                {
                    monitorData.Add(channelBufferf.Key, new Tuple<List<PrpdData>, JalvaRel.Data.IXVANOR.MonitorData, double, double>(ampPhase, descriptor, pdiAvrg, q02Avrg));
                }
            }

            if (monitorData.Count == 0)
            {
                return;
            }

            // Starts from the structure deserialized from a zero-filled buffer of its marshalled
            // size; only the fields set below are filled in here.
            JalvaRel.Data.CDMv2.stParameters sP = Extensions.Deserialize<JalvaRel.Data.CDMv2.stParameters>(new byte[Marshal.SizeOf(typeof(JalvaRel.Data.CDMv2.stParameters))]);
            sP.PDParameters.Frequency = (float)PrpdBuffer.Descriptor.Freq;
            sP.PDParameters.PRPDTablePhaseResolution = MX;
            sP.PDParameters.PRPDTableAmplResolution = MY;

            DeviceMeasurement measurement = new DeviceMeasurement()
            {
                Time = DateTime.Now,
                DeviceType = "CDM-6/15/30/45",
            };

            // Snapshot of the group list taken before the TDR block is built, because the UI
            // thread can replace PulseGroups while this runs.
            TdrProcessingResultWrapper[] groups = PulseGroups.ToArray();


            // Channel tables are compressed one by one and appended to one stream; each channel's
            // PackedTableShift and PackedTableSize record where its part lies. The whole stream is
            // then compressed again into block type 4.
            using (MemoryStream ms = new MemoryStream())
            {
                foreach (var channel in monitorData.OrderBy(p => p.Key))
                {
                    ushort[,] prpd = new ushort[MX, MY];
                    double maxAmp = 0;
                    // Symmetric range ±maxAmp taken from the largest absolute amplitude, without
                    // the 10% headroom that UpdatePrpd adds.
                    for (int i = 0; i < channel.Value.Item1.Count; i++)
                    {
                        maxAmp = Math.Max(maxAmp, Math.Abs(channel.Value.Item1[i].Amp));
                    }
                    double minAmp = -maxAmp;
                    for (int i = 0; i < channel.Value.Item1.Count; i++)
                    {
                        // Worked example: phase 180° scales to 127.5 and Math.Round
                        // (round-half-to-even) gives 128. Amplitude +maxAmp gives 95 and -maxAmp
                        // gives 0; Scale clamps anything outside the range, so indices stay inside
                        // the table.
                        int phase = (int)Math.Round(Scale(channel.Value.Item1[i].Phase, 0, 360, 0, 255));
                        int amp = (int)Math.Round(Scale(channel.Value.Item1[i].Amp, minAmp, maxAmp, 0, 95));
                        prpd[phase, amp]++;
                    }

                    // Scaled by 1000 in the same way the plot's millivolt axis is; PRPDAvgs
                    // carries the KeepPrpdSec setting.
                    sP.PDParameters.PDTableParam[channel.Key].MaxVoltage = (float)(maxAmp * 1000);
                    sP.PDParameters.PDTableParam[channel.Key].PRPDAvgs = (uint)Settings.Default.KeepPrpdSec;
                    sP.PDParameters.PDTableParam[channel.Key].ChannelSensitivity = (float)channel.Value.Item2.Sens;
                    sP.PDParameters.PDTableParam[channel.Key].RatedVoltage = (float)channel.Value.Item2.RatedVoltage;
                    sP.PDParameters.PDTableParam[channel.Key].On = 1;
                    sP.PDParameters.PDTableParam[channel.Key].PDI = (float)channel.Value.Item3;
                    sP.PDParameters.PDTableParam[channel.Key].Q02mV = (float)(channel.Value.Item4 * 1000);
                    // Only the reader's selected channel is marked, because that is the only
                    // channel whose TDR waveforms go into block type 8 below.
                    sP.PDParameters.PDTableParam[channel.Key].TDRBlocks = (ushort)(channel.Key == Reader.SelectedChannel ? 1 : 0);

                    // MX * MY ushort cells, copied phase-major.
                    byte[] data = new byte[MX * MY * 2];
                    // BlockCopy keeps the array's row-major layout, so all 96 amplitude cells of
                    // phase 0 come first, then those of phase 1, and so on.
                    Buffer.BlockCopy(prpd, 0, data, 0, data.Length);
                    var compressed = Ionic.Zlib.ZlibStream.CompressBuffer(data);
                    sP.PDParameters.PDTableParam[channel.Key].PackedTableSize = (uint)compressed.Length;
                    sP.PDParameters.PDTableParam[channel.Key].PackedTableShift = (uint)ms.Position;
                    ms.Write(compressed, 0, compressed.Length);
                }

                measurement.Blocks.Add(new DeviceMeasurement.Block
                {
                    IsArchived = true,
                    Data = Ionic.Zlib.ZlibStream.CompressBuffer(ms.ToArray()),
                    Type = 4,
                });
            }



            // Added after the channel loop, so the PackedTable fields written there are already in
            // sP.
            measurement.Blocks.Add(new DeviceMeasurement.Block
            {
                IsArchived = true,
                Data = Ionic.Zlib.ZlibStream.CompressBuffer(Extensions.Serialize<JalvaRel.Data.CDMv2.stParameters>(sP)),
                Type = 0,
            });

            // The TDR block is written only when at least one pulse group exists.
            if (groups.Length > 0)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    // coeff sets how many millivolts one 16-bit step stands for, so that the
                    // largest magnitude maps to short.MaxValue. Example: maxAmplitude 0.5 gives
                    // coeff ≈ 500 / 32767 ≈ 0.01526, and a sample of 0.5 becomes 0.5 / 0.01526 ×
                    // 1000 ≈ 32767.
                    float coeff = 0.1f;
                    List<Tuple<double[], double>> back = new List<Tuple<double[], double>>();
                    foreach (var group in PulseGroups)
                    {
                        // Back() gives the group's waveform; its peak absolute value is kept with
                        // it so the common scale can cover every group.
                        var arr = group.Result.SourceGroup.Back();
                        double max = 0;
                        for (int i = 0; i < arr.Length; i++)
                        {
                            max = Math.Max(max, Math.Abs(arr[i]));
                        }
                        back.Add(new Tuple<double[], double>(arr, max));
                    }
                    double maxAmplitude = back.Max(i => i.Item2);
                    // The two trigger thresholds are added to the maximum so they also fit into
                    // the short range used below.
                    if (Math.Abs(Reader.TdrControl.Areas[0].MinAmp) > maxAmplitude)
                    {
                        maxAmplitude = Math.Abs(Reader.TdrControl.Areas[0].MinAmp);
                    }
                    if (Math.Abs(Reader.TdrControl.Areas[1].MaxAmp) > maxAmplitude)
                    {
                        maxAmplitude = Math.Abs(Reader.TdrControl.Areas[1].MaxAmp);
                    }
                    coeff = (float)(maxAmplitude * 1000 / short.MaxValue);
                    int size = Marshal.SizeOf(typeof(JalvaRel.Data.CDMv2.stTDRParam));
                    var tdrParam = Extensions.Deserialize<JalvaRel.Data.CDMv2.stTDRParam>(new byte[size]);
                    tdrParam.Coeff = coeff;
                    tdrParam.NumChan = (ushort)(Reader.SelectedChannel + 1);
                    // Record length is the average waveform length plus 4; every group waveform is
                    // padded with zeros or cut to this length when written.
                    tdrParam.SizeRFM = (ushort)(groups[0].Result.Average.Length + 4);
                    tdrParam.CountRFM = (ushort)groups.Length;
                    tdrParam.dt = (float)Reader.TdrControl.Dt / (float)1e9;
                    // Phases are stored in tenths of a degree, e.g. 45.5° → 455.
                    tdrParam.StartPhasePos = (ushort)(Reader.TdrControl.Areas[0].MinPhase * 10);
                    tdrParam.EndPhasePos = (ushort)(Reader.TdrControl.Areas[0].MaxPhase * 10);
                    tdrParam.StartPhaseNeg = (ushort)(Reader.TdrControl.Areas[1].MinPhase * 10);
                    tdrParam.EndPhaseNeg = (ushort)(Reader.TdrControl.Areas[1].MaxPhase * 10);
                    // Triggers are stored in the same scaled units as the samples, so a threshold
                    // equal to maxAmplitude becomes about 32767.
                    tdrParam.TriggerPos = (short)(Reader.TdrControl.Areas[0].MinAmp * 1000 / coeff);
                    tdrParam.TriggerNeg = (short)(Reader.TdrControl.Areas[1].MaxAmp * 1000 / coeff);
                    ms.Write(Extensions.Serialize<JalvaRel.Data.CDMv2.stTDRParam>(tdrParam), 0, size);

                    foreach (var item in back)
                    {
                        // The new array starts at zero, so a waveform shorter than SizeRFM leaves
                        // zeros at its tail.
                        short[] shorts = new short[tdrParam.SizeRFM];
                        double[] tdr = item.Item1;
                        for (int i = 0; i < shorts.Length; i++)
                        {
                            if (i >= tdr.Length)
                                break;
                            shorts[i] = (short)(tdr[i] / coeff * 1000);
                        }
                        byte[] bytes = new byte[shorts.Length * 2];
                        Buffer.BlockCopy(shorts, 0, bytes, 0, bytes.Length);
                        ms.Write(bytes, 0, bytes.Length);
                    }

                    measurement.Blocks.Add(new DeviceMeasurement.Block
                    {
                        IsArchived = true,
                        Data = Ionic.Zlib.ZlibStream.CompressBuffer(ms.ToArray()),
                        Type = 8,
                    });
                }
            }

            // The file name is the tick count of the measurement time; the optional comment file
            // uses the same stem, which keeps the two together.
            measurement.FileSerializeAs(Path.Combine(LocationShematicDatabase.SavePath, $"{measurement.Time.Ticks}.ms"));

            if (!string.IsNullOrEmpty(comment))
            {
                File.WriteAllText(Path.Combine(LocationShematicDatabase.SavePath, $"{measurement.Time.Ticks}.txt"), comment);
            }

            LocationShematicDatabase.DataWasSaved = true;
        }

        /// <summary>
        /// Writes the current Tree and ShortFactor for the selected channel to the location
        /// database.
        /// </summary>
        public void SaveDatabase()
        {
            SaveDatabase(Tree);
        }

        private void SaveDatabase(LocationTree tree)
        {
            // Skipped silently when no database is configured, none was loaded, no channel is
            // selected, or the tree failed to load.
            if (LocationShematicDatabase.IsDefined &&
                _database != null &&
                Reader.SelectedChannel >= 0 &&
                tree != null)
            {
                _database.SetTree(tree, _shortFactor, new uint[] { (uint)Reader.SelectedChannel });
                LocationShematicDatabase.Save(_database);
            }
        }

        /// <summary>
        /// Gets tree that reflects area of the current context.
        /// </summary>
        public LocationTree Tree { get; }

        /// <summary>
        /// Picks the location tree for a channel. A tree stored in the database wins and also sets
        /// ShortFactor and line length. When default config is allowed and the config length
        /// differs from that tree's length, the config's values and a default tree are used
        /// instead. Any exception yields null.
        /// </summary>
        private LocationTree LoadLocationTree(uint channel, bool allowUseDefaultConfig)
        {
            try
            {
                // The cable config supplies VOP and length; these are only used when
                // allowUseDefaultConfig is set.
                var config = Reader.TdrControl.CableInfo.FirstOrDefault(i => i.Channel == channel);
                if (config != null)
                {
                    if (allowUseDefaultConfig)
                    {
                        _shortFactor = config.Vop;
                        _lineLenght = config.Length;
                    }
                }
                LocationTree tree = null;
                if (LocationShematicDatabase.IsDefined)
                {
                    // Reloads when nothing is cached or the database root has changed; after a
                    // failed load an empty collection is used and _databasePath stays unset, so
                    // the next call tries again.
                    if (_database == null || _databasePath != LocationShematicDatabase.Root)
                    {
                        _database = LocationShematicDatabase.Load();
                        if (_database == null)
                            _database = new LocationTreeWrappeerCollection();
                        else
                            _databasePath = LocationShematicDatabase.Root;
                    }
                    LocationTreeWrappeer wrapper = null;
                    if (_database != null)
                    {
                        wrapper = _database.GetWrapper(new uint[] { channel });
                        if (wrapper != null)
                        {
                            tree = wrapper.Tree;
                        }
                    }
                    if (wrapper != null && tree != null)
                    {
                        // A NaN VOP in the stored wrapper means "not set", so the current factor
                        // is kept.
                        if (!double.IsNaN(wrapper.VOP))
                        {
                            _shortFactor = wrapper.VOP;
                            OnPropertyChanged("ShortFactor");
                        }
                        _lineLenght = tree.MaxDistance();
                        OnPropertyChanged("LineLenght");
                    }
                }
                // Example: config length 1000 m and stored tree spanning 800 m → the stored tree
                // is discarded and a default 1000 m tree with the config VOP is built.
                if (config != null && allowUseDefaultConfig &&
                    _lineLenght != config.Length)
                {
                    _shortFactor = config.Vop;
                    _lineLenght = config.Length;
                    tree = null;
                }
                if (tree == null)
                {
                    // Fallback tree with one enabled sensor on this channel, covering the current
                    // line length.
                    tree = LocationTree.Default(
                        new List<SensorDefinition>() { new SensorDefinition() { Channel = channel, IsEnabled = true, Key = "SENSOR" } },
                        _lineLenght);
                }
                return tree;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// While the left button is held and a rectangle was grabbed, the mouse position is
        /// converted into heat map coordinates (degrees, millivolts) and that rectangle is
        /// reshaped. The last argument tells Modify whether it is the negative area.
        /// </summary>
        private void Model_MouseMove(object sender, OxyMouseEventArgs e)
        {
            try
            {


                var mbs = Mouse.LeftButton;
                if (_nearest != null && mbs == MouseButtonState.Pressed)
                {

                    var coord = _heatmap.InverseTransform(e.Position);
                    RectangleAnnotationTools.Modify(_nearest, coord, _nearest == _areaNeg);
                    Model?.InvalidatePlot(true);
                    e.Handled = true;
                }
                else
                {
                    // Moves with no button pressed are marked handled, so the plot's default
                    // handling does not act on them.
                    if (mbs != MouseButtonState.Pressed &&
                        Mouse.RightButton != MouseButtonState.Pressed &&
                        Mouse.MiddleButton != MouseButtonState.Pressed)
                    {
                        e.Handled = true;
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// The next SetMinMax call puts both rectangles back to their default positions and pushes
        /// them to the reader.
        /// </summary>
        public void RefreshSelectionArea()
        {
            _isAreaChecked = false;
        }

        private void Model_MouseDown(object sender, OxyMouseDownEventArgs e)
        {
            try
            {

                // A double click resets the rectangles; a single click grabs the negative
                // rectangle below 0 mV and the positive one at or above it.
                if (e.ChangedButton == OxyMouseButton.Left)
                {
                    if (e.ClickCount == 2)
                    {
                        _isAreaChecked = false;
                    }
                    else if (_heatmap.InverseTransform(e.Position).Y < 0)
                        _nearest = _areaNeg;
                    else
                        _nearest = _areaPos;

                    e.Handled = true;
                }
            }
            catch
            {
                _nearest = null;
            }
        }

        private void Model_Updated(object sender, EventArgs e)
        {
            UpdatePlotParameters(Model);
        }

        /// <summary>
        /// Resets the phase axis whenever its actual range has moved off 0–360, which undoes any
        /// zoom or pan along X.
        /// </summary>
        private void UpdatePlotParameters(PlotModel model)
        {
            try
            {
                if (model != null && model.DefaultXAxis != null)
                {
                    if (model.DefaultXAxis.ActualMaximum != 360)
                    {
                        model.DefaultXAxis.Reset();
                    }
                    if (model.DefaultXAxis.ActualMinimum != 0)
                    {
                        model.DefaultXAxis.Reset();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The lock makes timer ticks, RedrewPRPD calls and Dispose run one at a time. The timer is
        /// stopped before the update, so a slow update never overlaps the next tick, and the
        /// finally block restarts it even after a failure.
        /// </summary>
        private void PrpdTimerHandler(object sender, System.Timers.ElapsedEventArgs e)
        {
            lock (_prpdLock)
            {
                try
                {
                    _prpdTimer.Stop();
                    UpdatePrpd();
                }
                catch
                {

                }
                finally
                {
                    _prpdTimer.Start();
                }
            }
        }

        /// <summary>
        /// Linear mapping with clamping. Example: 90 on 0..360 → 0..255 gives 63.75. When min
        /// equals max the division gives NaN or infinity, and minScale is returned.
        /// </summary>
        private static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            double v = minScale + (value - min) / (max - min) * (maxScale - minScale);
            if (double.IsNaN(v) || double.IsInfinity(v))
            {
                return minScale;
            }
            if (v < minScale)
            {
                return minScale;
            }
            if (v > maxScale)
            {
                return maxScale;
            }
            return v;
        }

        /// <summary>
        /// Rebuilds the heat map from PrpdBuffer for the selected channel and then asks the UI
        /// thread to redraw. It runs on the timer thread or the thread pool.
        /// </summary>
        private void UpdatePrpd()
        {

            // reset

            int phaseIndex;
            int ampIndex;

            // The map is cleared first, so with no selected channel or no buffer for it the old
            // counts are gone; those early returns skip the redraw request.
            for (int x = 0; x < MX; x++)
            {
                for (int y = 0; y < MY; y++)
                {
                    _heatmap.Data[x, y] = 0;
                }
            }

            if (Reader.SelectedChannel < 0)
                return;

            var buffer = PrpdBuffer.Items.Where(j => j.Key == Reader.SelectedChannel).Select(j => j.Value).FirstOrDefault();
            var descriptor = PrpdBuffer?.Descriptor?.Data?.FirstOrDefault(j => j.Channel == Reader.SelectedChannel);

            // Null when the selected channel has no buffer; blocked pulses are left out, and each
            // phase is converted through the descriptor in the same way Snapshot does it.
            PrpdData[] prpdData = buffer?.Where(j => j.Value.Pulses.Count > 0).SelectMany(j => j.Value.Pulses).Where(j => !j.IsBlocked).Select(j => new PrpdData()
            {
                Amp = j.ActualAmplitude,
                Phase = PrpdBuffer.Descriptor.GetPhase(j.Phase, descriptor)
            }).ToArray();

            if (prpdData == null)
            {
                return;
            }

            double minAmp = 0, maxAmp = double.MinValue;
            PrpdData data;
            for (int i = 0; i < prpdData.Length; i++)
            {
                data = prpdData[i];
                if (Math.Abs(data.Amp) > maxAmp)
                    maxAmp = Math.Abs(data.Amp);
            }
            // 10% headroom keeps the largest pulse off the edge. Example: peak 0.002 gives range
            // ±0.0022, and a pulse of 0.002 maps to (0.002 + 0.0022) / 0.0044 × 95 ≈ 90.7 → row
            // 91.
            maxAmp += maxAmp * 0.1;
            minAmp = -maxAmp;

            for (int i = 0; i < prpdData.Length; i++)
            {
                data = prpdData[i];
                phaseIndex = (int)Math.Round(Scale(data.Phase, 0, 360, 0, 255));
                ampIndex = (int)Math.Round(Scale(data.Amp, minAmp, maxAmp, 0, 95));

                _heatmap.Data[phaseIndex, ampIndex]++;
            }

            // With no pulses maxAmp stays at double.MinValue and the headroom pushes it to
            // infinity, so a fixed ±0.002 range is used instead.
            if (prpdData.Length == 0)
            {
                minAmp = -0.002;
                maxAmp = 0.002;
            }

            SetMinMax(minAmp, maxAmp);

            // The plot is redrawn on the UI thread, because the model is bound there.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Model.InvalidatePlot(true);
            }));

        }

        /// <summary>
        /// Applies the amplitude range in millivolts to the heat map and the sine line. After a
        /// reset it also places the default trigger rectangles.
        /// </summary>
        private void SetMinMax(double min, double max)
        {
            double ToRadians(double angle)
            {
                return (System.Math.PI / 180.0) * angle;
            }

            min = min * 1000;
            max = max * 1000;

            // Example with max 2.2 mV: h = 0.44, so the negative area covers 0–180° from -2.2 to
            // -1.76 and the positive area covers 180–360° from 1.76 to 2.2. SyncAreas then pushes
            // both to the reader.
            if (!_isAreaChecked)
            {
                _isAreaChecked = true;
                double h = max * .2;

                _areaNeg.MinimumX = 0;
                _areaNeg.MaximumX = 180;
                _areaNeg.MinimumY = min;
                _areaNeg.MaximumY = min + h;

                _areaPos.MinimumX = 180;
                _areaPos.MaximumX = 360;
                _areaPos.MinimumY = max - h;
                _areaPos.MaximumY = max;
                SyncAreas();
            }

            bool needRecalculate = false;

            if (_heatmap.Y0 != min)
            {
                _heatmap.Y0 = min;
                needRecalculate = true;
            }

            if (_heatmap.Y1 != max)
            {
                _heatmap.Y1 = max;
                needRecalculate = true;
            }

            // The sine is rebuilt only when the range changed; sin = -1 maps to min and +1 to max,
            // one point per degree.
            if (needRecalculate)
            {
                _sin.Points.Clear();
                for (int i = 0; i < 360; i++)
                {
                    _sin.Points.Add(new DataPoint(i, DoubleTools.Scale(Math.Sin(ToRadians(i)), -1, 1, min, max)));
                }
            }

        }

        #endregion

        #region Data retrieving

        /// <summary>
        /// The work is moved to the thread pool, so the reader's event thread returns at once;
        /// events without TDR data are ignored.
        /// </summary>
        private void Reader_NewDataObtained(object sender, MonitorDataObtainedEventArgs e)
        {
            try
            {
                if (e.Descriptor.Tdr != null)
                {
                    var dt = DateTime.Now;
                    Task.Factory.StartNew(AddTdr, e);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Drops all grouped pulses; changes to areas, length, grouping or upsampling call this
        /// because older pulses no longer match the new settings.
        /// </summary>
        public void ClearAccumulator()
        {
            try
            {
                _pulseAccumulator.Clear();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Backed by a static on FixedPulseGroup, so the value is shared by every instance;
        /// negative input is stored as 0.
        /// </summary>
        public int AccumulateCount
        {
            get
            {
                return FixedPulseGroup.ACCCOUNT;
            }
            set
            {
                FixedPulseGroup.ACCCOUNT = Math.Max(value, 0);
                OnPropertyChanged("AccumulateCount");
            }
        }

        /// <summary>
        /// Adds each incoming TDR pulse to the divider for its Id, creating the divider on first
        /// use. Different Ids are handled in parallel. A processing pass is then started unless one
        /// is already running.
        /// </summary>
        private void AddTdr(object state)
        {
            try
            {
                MonitorDataObtainedEventArgs e = state as MonitorDataObtainedEventArgs;
                if (e != null && e.Descriptor.Tdr != null)
                {
                    Parallel.ForEach(e.Descriptor.Tdr.Items.GroupBy(i => i.Id),
                    (IGrouping<int, OnlineTDR> g) =>
                    {
                        FixedPulseGroupDivider divider = null;
                        if (!_pulseAccumulator.TryGetValue(g.Key, out divider))
                        {
                            divider = new FixedPulseGroupDivider();
                            _pulseAccumulator.TryAdd(g.Key, divider);
                        }

                        foreach (OnlineTDR i in g)
                        {
                            // Subscribers see each pulse of the selected group before the divider
                            // takes it in.
                            if (SelectedGroup != null && g.Key == SelectedGroup.Id)
                            {
                                BeforeTdrAdd?.Invoke(this, i.TDR);
                            }
                            divider.AddPulse(i.TDR, GroupPulses, i.Owner.Dt);
                        }
                    });
                    // Only a quick check; ProcessTdr checks again under _lock, because two events
                    // may get here at the same moment.
                    if (!_isProcessing)
                    {
                        Task.Factory.StartNew(ProcessTdr, e.Descriptor.Tdr);
                    }
                }
            }
            catch
            {
            }

        }

        public event EventHandler<double[]> BeforeTdrAdd;

        /// <summary>
        /// Setting it clears the accumulators and either forces the waveform size on the reader or
        /// sets ForceSize to 0.
        /// </summary>
        public bool CanSetLen
        {
            get
            {
                return _canSetLen;
            }
            set
            {
                _canSetLen = value;
                OnPropertyChanged("CanSetLen");
                SetLen();
            }
        }

        public int WaveformLen
        {
            get
            {
                return _waveformLen;
            }
            set
            {
                // Values outside 500..204800 are rejected, but the change is still announced, so a
                // bound control returns to the stored value.
                if (value < 500 || value > 204800)
                {
                    OnPropertyChanged("WaveformLen");
                    return;
                }
                _waveformLen = value;
                OnPropertyChanged("WaveformLen");
                SetLen();
            }
        }

        private void SetLen()
        {
            try
            {
                ClearAccumulator();

                if (CanSetLen)
                {
                    // Size in samples is WaveformLen divided by the reader's Dt; for example 5000
                    // with Dt 2 gives 2500.
                    Reader.TdrControl.ForceSize = (ushort)(WaveformLen / Reader.TdrControl.Dt);
                }
                else
                {
                    Reader.TdrControl.ForceSize = 0;
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Checked once without the lock for a cheap exit and again inside it, so at most one pass
        /// runs at a time. For each Id it processes up to three groups, largest first, that return
        /// a waveform, and then sends the results to the UI thread.
        /// </summary>
        private void ProcessTdr(object state)
        {
            if (_isProcessing)
            {
                return;
            }
            lock (_lock)
            {
                if (_isProcessing)
                {
                    return;
                }
                try
                {
                    _isProcessing = true;
                    OnlineTDRCollection coll = state as OnlineTDRCollection;
                    if (coll != null)
                    {
                        var dt = DateTime.Now;
                        // The incoming collection only supplies Dt; the waveforms come from the
                        // accumulators.
                        OnlineTDRCollection grouped = new OnlineTDRCollection() { Dt = coll.Dt };
                        var tdrResult = new List<TdrProcessingResult>();


                        Parallel.ForEach(_pulseAccumulator,
                        group =>
                        {
                            double[] data = null;
                            int cnt = 0;
                            foreach (var i in group.Value.Groups.OrderByDescending(i => i.Count))
                            {
                                // Returning from the lambda ends only this Id; the other Ids keep
                                // going in the parallel loop.
                                if (cnt > 2)
                                {
                                    return;
                                }
                                data = i.Back();
                                if (data != null)
                                {
                                    cnt++;
                                    // The processor is built and processed, then processed again
                                    // inside FullParallel.Single with MAXSTACKSIZE, where
                                    // FindPulses uses the current line length.
                                    var proc = new CWTSignalProcessor(data, grouped.Dt, true);
                                    proc.Process();
                                    List<PulseSubdvisionResult> pulses = null;
                                    double[] filtered = null;
                                    FullParallel.Single(proc, MAXSTACKSIZE, p =>
                                    {
                                        proc.Process();
                                        pulses = proc.FindPulses(out filtered, grouped.Dt, _lineLenght);
                                    });
                                    OnlineTDR res = new OnlineTDR(grouped) { Id = group.Key, TDR = data };
                                    
                                    // Parallel workers share grouped and tdrResult, so both are
                                    // changed only under this lock.
                                    lock (grouped)
                                    {
                                        grouped.Items.Add(res);
                                        tdrResult.Add(new TdrProcessingResult()
                                        {
                                            SourceGroup = i,
                                            Processor = proc,
                                            PossiblePulses = pulses,
                                            Source = res
                                        });
                                    }
                                }
                            }
                        });


                        Dispatcher.BeginInvoke(new Action<List<TdrProcessingResult> >(SyncDevided), tdrResult);
                    }
                }
                catch
                {
                }
                finally
                {
                    // Cleared in finally, so a failed pass does not block later passes.
                    _isProcessing = false;
                }
            }
        }

        /// <summary>
        /// Does nothing until GetPlotModel has created the rectangles. Areas[0] takes the positive
        /// rectangle and Areas[1] the negative one, HasChanges marks the update for the reader, and
        /// the accumulators are cleared because earlier pulses were taken with the old areas.
        /// </summary>
        private void SyncAreas()
        {
            if (_areaNeg == null ||
                _areaPos == null)
            {
                return;
            }
            ClearAccumulator();
            Reader.TdrControl.Areas[0] = RectangleAnnotationTools.GetTdrArea(_areaPos);
            Reader.TdrControl.Areas[1] = RectangleAnnotationTools.GetTdrArea(_areaNeg);
            Reader.TdrControl.HasChanges = true;
        }

        public TdrProcessingResultWrapper SelectedGroup
        {
            get
            {
                return _selectedGroup;
            }
            // Each assignment, even of the same group, restarts BeginDisplay on the thread pool
            // and resets StartOffset to 0.
            set
            {
                _selectedGroup = value;
                OnPropertyChanged("SelectedGroup");
                HandleSelectedGroupChanged();
                ClearStartOffset();
            }
        }

        /// <summary>
        /// Runs on the UI thread. It merges a processing pass into PulseGroups, keyed by (Id,
        /// SourceGroupId), updating existing wrappers in place so the selection survives. Wrappers
        /// missing from this pass are removed.
        /// </summary>
        private void SyncDevided(List<TdrProcessingResult> groups)
        {
            try
            {
                foreach (var g in groups.OrderByDescending(i => i.SourceGroup.Count))
                {
                    var wrapper = PulseGroups.FirstOrDefault(i =>
                                                    i.Id == g.Source.Id &&
                                                    i.SourceGroupId == g.SourceGroup.Id);
                    if (wrapper == null)
                    {
                        wrapper = new TdrProcessingResultWrapper()
                        {
                            Result = g,
                            Id = g.Source.Id,
                            SourceGroupId = g.SourceGroup.Id
                        };
                        PulseGroups.Add(wrapper);
                    }
                    // Share of this group among all groups of its divider, as a percent with one
                    // decimal. Example: 30 of 120 pulses → 0.25 × 100 = 25, label "<Group> 1.3
                    // (25%)" for Id 0 and group Id 2.
                    double val = Math.Round(Math.Min(100, (double)g.SourceGroup.Count / g.SourceGroup.Parent.Groups.Sum(j => j.Count)) * 100, 1);
                    wrapper.Result = g;
                    wrapper.Value = $"{Resources.Group} {g.Source.Id + 1}.{g.SourceGroup.Id + 1} ({val}%)";
                }


                foreach (var wrapper in PulseGroups.ToArray())
                {
                    if (!groups.Any(g =>
                            g.SourceGroup.Id == wrapper.SourceGroupId &&
                            g.Source.Id == wrapper.Id))

                    {
                        PulseGroups.Remove(wrapper);
                    }
                }
                // The first group is selected automatically; an existing selection is redisplayed
                // with the fresh result.
                if (SelectedGroup == null)
                {
                    SelectedGroup = PulseGroups.FirstOrDefault();
                }
                else
                {
                    HandleSelectedGroupChanged();
                }
            }
            catch
            {
            }
        }

        private void HandleSelectedGroupChanged()
        {
            Task.Factory.StartNew(BeginDisplay, SelectedGroup);
        }

        public List<CalculatedPulseDelay> Delays
        {
            get
            {
                return _delays;
            }
        }

        public TdrWaveformContext Context
        {
            get
            {
                return _context;
            }
            set
            {
                _context = value;
                OnPropertyChanged("Context");
            }
        }

        /// <summary>
        /// Rebuilds the delay list and waveform context for the selected group under the _delays
        /// lock, which AutoAnalysis shares; AutoAnalysis is called while still holding it.
        /// </summary>
        private void BeginDisplay(object state)
        {
            TdrWaveformContext context;
            lock (_delays)
            {
                try
                {
                    var group = state as TdrProcessingResultWrapper;
                    if (group != null)
                    {
                        double zeroPoint = 0;
                        _delays.Clear();
                        // Each delay is the pulse time multiplied by Dt; the main-cluster pulse
                        // becomes the zero point.
                        foreach (var p in group.Result.PossiblePulses)
                        {
                            CalculatedPulseDelay delay = new CalculatedPulseDelay()
                            {
                                Amp = p.Magnitude,
                                Delay = p.ActualTime * group.Result.Source.Owner.Dt
                            };
                            _delays.Add(delay);
                            if (p.IsMainCluster)
                            {
                                zeroPoint = delay.Delay;
                            }
                        }
                        // Example: pulses at 100 and 350 with the main cluster at 100 give delays
                        // 0 and 250, both with offset 100. Without a main cluster the zero point
                        // stays 0.
                        foreach (var i in _delays)
                        {
                            i.Delay = i.Delay - zeroPoint;
                            i.Offset = zeroPoint;
                        }
                        // The context is built here and assigned on the UI thread, because Context
                        // is bound to the view.
                        var coeffs = group.Result.Processor.Forward();
                        context = new TdrWaveformContext(group.Result.Source.TDR, coeffs.FreqTimeMatrix, group.Result.Source.Owner.Dt, group.Result.Processor.CutOffMatrix);
                        Dispatcher.BeginInvoke(new Action<TdrWaveformContext>(
                        c =>
                        {
                            Context = context;
                        }), context);
                        AutoAnalysis(group);
                    }
                }
                catch
                {
                }
            }
        }

        #endregion

        #region Upsample

        public bool Upsample
        {
            get
            {
                return Settings.Default.TDRUpsample;
            }
            set
            {
                if (Settings.Default.TDRUpsample == value)
                    return;
                Settings.Default.TDRUpsample = value;
                HandleUpsample();
                OnPropertyChanged("Upsample");
            }
        }

        /// <summary>
        /// A new upsample factor changes the waveforms, so accumulators, rectangles and the PRPD
        /// buffer are all reset.
        /// </summary>
        private void HandleUpsample()
        {
            try
            {
                if (Upsample)
                {
                    Reader.UpsampleTdr = 4;
                }
                else
                {
                    Reader.UpsampleTdr = 1;
                }
                ClearAccumulator();
                RefreshSelectionArea();
                PrpdBuffer.Clear();
            }
            catch
            {

            }
        }

        #endregion

        #region Slider

        public double CurrentSliderPosition
        {
            get
            {
                return _currentSliderPosition;
            }
            set
            {
                // Changes smaller than one decimal place are ignored: 1.04 and 1.01 both round to
                // 1.0.
                if (Math.Round(_currentSliderPosition, 1) == Math.Round(value, 1))
                {
                    return;
                }
                _currentSliderPosition = value;
                _currentSliderPosition = value;
                OnPropertyChanged("CurrentSliderPosition");
            }
        }
        public int StartOffset
        {
            get
            {
                return _startOffset;
            }
            set
            {
                if (_startOffset == value)
                {
                    return;
                }
                _startOffset = value;
                OnPropertyChanged("StartOffset");
            }
        }

        #endregion

        #region Auto Analysis

        public double LineLenght
        {
            get
            {
                return _lineLenght;
            }
            set
            {
                if (_lineLenght == value)
                    return;
                _lineLenght = value;
                OnPropertyChanged("LineLenght");
            }
        }

        public double ShortFactor
        {
            get
            {
                return _shortFactor;
            }
            set
            {
                _shortFactor = value;
                OnPropertyChanged("ShortFactor");
            }
        }

        /// <summary>
        /// Joints along the tree's main path with their absolute distances; these are what the
        /// reflectometer matches delays against.
        /// </summary>
        private CWTReflectometer.LineElement[] SelectElements()
        {
            return Tree.GetMainPath()
                .Where(p => p.Type == LocationTreeItemType.Joint)
                .Select(
                i =>
                {
                    return new CWTReflectometer.LineElement
                    {
                        Type = i.JointType,
                        Meters = Tree.AbsDistance(i)
                    };
                }).ToArray();
        }

        public double SensorPosition
        {
            get
            {
                return _sensorPosition;
            }
            set
            {
                _sensorPosition = value;
                OnPropertyChanged("SensorPosition");
            }
        }

        /// <summary>
        /// Estimates the fault location from the selected group's delays. The delays are cloned so
        /// the shared list is not changed. The result is always posted to the UI thread, as NaN
        /// after any failure.
        /// </summary>
        private void AutoAnalysis(TdrProcessingResultWrapper wrapper)
        {
            lock (_delays)
            {
                double fake = double.NaN;
                double maxValid = double.MinValue;
                try
                {
                    CWTReflectometer.LineElement[] elements = SelectElements();
                    List<CalculatedPulseDelay> delays = new List<CalculatedPulseDelay>();
                    foreach (var t in _delays)
                    {
                        CalculatedPulseDelay clone = t.Clone();
                        delays.Add(clone);
                    }

                    // Pulse frequency comes from the group's average waveform and its sample
                    // spacing Dt.
                    double freq = PulseFrequencyCalculator.GetFrequencyMhz(wrapper.Key.Average, wrapper.Result.Source.Owner.Dt, true);

                    fake = CWTReflectometer.GetPulseLocation(elements, delays, LineLenght, ShortFactor, SensorPosition, freq, out maxValid, false);
                }
                catch
                {
                }
                finally
                {
                    Dispatcher.BeginInvoke(new Action<double, double>(SyncAutoAnalysis), fake, maxValid);
                }
            }
        }

        public string AutoText
        {
            get
            {
                return _autoText;
            }
            set
            {
                _autoText = value;
                OnPropertyChanged("AutoText");
            }
        }

        public Brush AutoBrush
        {
            get
            {
                return _autoBrush;
            }
            set
            {
                _autoBrush = value;
                OnPropertyChanged("AutoBrush");
            }
        }

        public double AutoMeters
        {
            get
            {
                return _autoMeters;
            }
            set
            {
                _autoMeters = value;
                OnPropertyChanged("AutoMeters");
            }
        }

        /// <summary>
        /// NaN shows "no result" in grey. Otherwise the text is red, with a "&lt;=" prefix when the
        /// distance is below maxValid; for example 123.46 m with maxValid 200 gives "&lt;=123.5m".
        /// </summary>
        private void SyncAutoAnalysis(double meters, double maxValid)
        {
            try
            {
                if (double.IsNaN(meters))
                {
                    AutoText = Resources.AutoLocationNoResult;
                    AutoBrush = Brushes.Gray;
                    AutoMeters = double.NaN;
                }
                else
                {
                    AutoMeters = meters;
                    AutoText = $"{Resources.LocationResults}: {(meters < maxValid ? "<=" : string.Empty)}{Math.Round(meters, 1)}m";
                    AutoBrush = Brushes.Red;
                }
            }
            catch
            {
                AutoText = Resources.AutoLocationNoResult;
                AutoBrush = Brushes.Gray;
                AutoMeters = double.NaN;
            }
        }

        /// <summary>
        /// Unlike the StartOffset setter this always raises the notification, even when the offset
        /// was already 0.
        /// </summary>
        private void ClearStartOffset()
        {
            _startOffset = 0;
            OnPropertyChanged("StartOffset");
        }

        #endregion

        #region Common

        /// <summary>
        /// Reads the selected channel's filter on the thread pool; null when the reader has no
        /// digital-filter support.
        /// </summary>
        private async Task<DigitalFilterSettings> ReadFilterSettings()
        {
            var filter = Reader as IMonitoringDataReaderDigitalFilter;
            if (filter != null)
            {
                return await Task.Run(() =>
                {
                    return filter.LoadFilter(Reader.SelectedChannel);
                });
            }
            return null;
        }

        /// <summary>
        /// Sends a filter to the device. Band-pass uses a fixed set of seven taps in which only the
        /// last one is 32767. Any other type computes integer coefficients and fails with
        /// FilterCalculationError if that computation fails or the gain shift is outside 0..3.
        /// </summary>
        public async Task ApplyFilterSettings(FirFilterSettings firSettings)
        {
            var filter = Reader as IMonitoringDataReaderDigitalFilter;
            if (filter != null)
            {
                // Static setting, so it affects every caller of FirFilterToolsCDM.
                FirFilterToolsCDM.HALFORDER = 6;
                DigitalFilterSettings settings = new DigitalFilterSettings()
                {
                    F1 = firSettings.CutoffLow,
                    F2 = firSettings.CutoffHigh,
                    Channel = (ushort)Reader.SelectedChannel,
                    DCGain = 0,
                    Taps = new ushort[7],
                    FilterType = firSettings.Type
                };
                if (firSettings.Type == JalvaRel.Data.FirFilterType.BandPass)
                {
                    settings.Taps[6] = 32767;
                    settings.DCGain = 0;
                }
                else
                {
                    var low = await FirFilterToolsCDM.ComputeIntegerAsync(firSettings);
                    if (low == null)
                    {
                        throw new Exception(Resources.FilterCalculationError);
                    }
                    // Shift minus 15 as ushort: a shift below 15 wraps to a large value and, like
                    // any value above 3, fails the check that follows.
                    settings.DCGain = (ushort)(low.Item2 - 15);
                    if (settings.DCGain > 3)
                    {
                        throw new Exception(Resources.FilterCalculationError);
                    }
                    for (int j = 0; j < 7; j++)
                    {
                        // Keeps the bit pattern of each coefficient's first two bytes, so a value
                        // of -1 is sent as 65535.
                        settings.Taps[j] = BitConverter.ToUInt16(BitConverter.GetBytes(low.Item1[j]), 0);
                    }
                }
                await Task.Run(() =>
                {
                    return filter.ApplyFilter(settings);
                });
            }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Serializes ProcessTdr passes.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Shared by the timer handler and Dispose, so the timer is never disposed in the middle of
        /// an update.
        /// </summary>
        private readonly object _prpdLock = new object();

        /// <summary>
        /// Refresh interval of 2.5 seconds; started for the first time by the first RedrewPRPD
        /// call.
        /// </summary>
        private readonly Timer _prpdTimer = new Timer(2500);

        /// <summary>
        /// One pulse divider per TDR item Id, filled by AddTdr and read by ProcessTdr.
        /// </summary>
        private readonly ConcurrentDictionary<int, FixedPulseGroupDivider> _pulseAccumulator = new ConcurrentDictionary<int, FixedPulseGroupDivider>();

        /// <summary>
        /// Cached database, reloaded when LocationShematicDatabase.Root no longer matches
        /// _databasePath.
        /// </summary>
        private LocationTreeWrappeerCollection _database;

        private string _databasePath;

        /// <summary>
        /// Rectangle being dragged; null when no drag is active.
        /// </summary>
        private RectangleAnnotation _nearest;

        private RectangleAnnotation _areaNeg;
        private RectangleAnnotation _areaPos;

        /// <summary>
        /// False means the next SetMinMax places the rectangles at their defaults.
        /// </summary>
        private bool _isAreaChecked;

        /// <summary>
        /// Thread lock
        /// </summary>
        private bool _isProcessing;

        private int _nCount;
        private int _pCount;

        private bool _canSetLen;

        private int _waveformLen = 5000; // [500; 204800]

        /// <summary>
        /// Passed to FullParallel.Single for each CWT processing run.
        /// </summary>
        private const int MAXSTACKSIZE = 33554432;

        private TdrProcessingResultWrapper _selectedGroup;

        private TdrWaveformContext _context;

        /// <summary>
        /// Also the lock object that BeginDisplay and AutoAnalysis share.
        /// </summary>
        private readonly List<CalculatedPulseDelay> _delays = new List<CalculatedPulseDelay>();

        private double _currentSliderPosition;

        private int _startOffset = 0;

        /// <summary>
        /// Default line length in metres; config or database values replace it in LoadLocationTree.
        /// </summary>
        private double _lineLenght = 500;

        /// <summary>
        /// Default propagation factor, replaced the same way.
        /// </summary>
        private double _shortFactor = 1.89;
        private double _sensorPosition;

        private string _autoText = Resources.LocationResults;

        private double _autoMeters = double.NaN;

        private Brush _autoBrush = Brushes.Gray;

        /// <summary>
        /// Band-pass 4–25 MHz defaults; ReadFilterSettingsFromDevice overwrites them with what the
        /// device reports.
        /// </summary>
        public FirFilterSettings FirSettings { get; } = new FirFilterSettings()
        {
            CutoffLowMhz = 4,
            CutoffHighMhz = 25,
            Type = JalvaRel.Data.FirFilterType.BandPass
        };

        private bool _useFir;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the groups of reflected pulses.
        /// </summary>
        public ObservableCollection<TdrProcessingResultWrapper> PulseGroups { get; } = new ObservableCollection<TdrProcessingResultWrapper>();

        /// <summary>
        /// Gets the monitor reader used by current context.
        /// </summary>
        public IMonitoringDataReader Reader
        {
            get;
        }


        #endregion

        #region IDisposable Members

        /// <summary>
        /// Releases all resources.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Unsubscribed first, so no new TDR work starts while the timer is being torn
                // down.
                Reader.NewTdr -= Reader_NewDataObtained;
                _prpdTimer.Elapsed -= PrpdTimerHandler;
                lock (_prpdLock)
                {
                    _prpdTimer.Dispose();
                }
            }
            catch
            { }
        }

        #endregion
        public bool UseFir
        {
            get
            {
                return _useFir;
            }
            set
            {
                _useFir = value;
                OnPropertyChanged("UseFir");
            }
        }

        /// <summary>
        /// Filter read from the device; null until it has been read or when the reader has no
        /// filter support.
        /// </summary>
        public DigitalFilterSettings DegaultFilterSettings { get; set; }

        public bool IsFilterChanged()
        {
            // False when nothing was read; F1 and F2 are compared after truncation to whole
            // numbers.
            return DegaultFilterSettings == null ? false :
                                                DegaultFilterSettings.FilterType != FirSettings.Type ||
                                                (long)DegaultFilterSettings.F1 != FirSettings.CutoffLow ||
                                                (long)DegaultFilterSettings.F2 != FirSettings.CutoffHigh;
        }

        public async Task ReadFilterSettingsFromDevice()
        {
            try
            {
                // Task.Run unwraps the inner task, so this waits for the actual settings; any
                // failure leaves FirSettings at its current values.
                DegaultFilterSettings = await Task.Run(() =>
                {
                    return ReadFilterSettings();
                });
                if (DegaultFilterSettings == null)
                {
                    return;
                }
                FirSettings.CutoffLow = (long)DegaultFilterSettings.F1;
                FirSettings.CutoffHigh = (long)DegaultFilterSettings.F2;
                FirSettings.Type = DegaultFilterSettings.FilterType;
            }
            catch
            {

            }
        }

        #region INotifyPropertyChanged

        /// <summary>
        /// Occurs when property changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Call it if property changed.
        /// </summary>
        /// <param name="propertyName">Property name.</param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Raised on whatever thread changes the property; several setters run on worker
            // threads.
            PropertyChanged?.Invoke(this,
                new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
