/*
 * Runs a VLF partial-discharge test window, either live from a device connection read over Modbus
 * or as playback of a saved measure. Monitor samples for the selected channel pass through
 * Reader_NewDataObtained into the trend Storage, the phase/amplitude histogram Prpd and the data
 * and sync callbacks. Reflectometry pulses take a separate path: Reader_NewTdr, then AddTdr,
 * ProcessTdr and AutoAnalysis, which locate discharges on the cable described by the location tree
 * and queue amplitude/distance pairs. InitAsync must run before any data flows, and StopAsync and
 * Dispose detach the reader. Calibration options are loaded per root directory and written back
 * only when they differ from the snapshot taken in OnCalibrationFinished.
 */
using JalvaRel.CommonObjects;
using JalvaRel.Data;
using JalvaRel.Data.RFM;
using JalvaRel.Data.IXVANOR;
using JalvaRel.IO;
using JalvaRel.IO.Core;
using JalvaRel.IO.F73;
using JalvaRel.IO.OnlineTest;
using JalvaRel.Location;
using JalvaRel.Server.Diagnostic.Charts;
using JalvaRel.Server.Diagnostic.Tools.Properties;
using Privilix.Portable.Battery;
using Privilix.Portable.DataModel;
using Privilix.Portable.Properties;
using netExtensionLib.Wavelet;
using netExtensionLib.Wavelet.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Privilix.Portable.ViewModels
{
    /// <summary>
    /// Instances are touched by the UI thread, reader events and thread-pool TDR tasks. Lock guards
    /// trend and PRPD updates, and TdrLock guards pulse accumulation and processing.
    /// </summary>
    public class VLFWindowViewModel : BaseViewModel, IDisposable
    {
        private JalvaRel.Location.LocationTree _tree;
        private JalvaRel.Location.LocationTreeWrappeerCollection _database;
        private string _databasePath;
        /// <summary>
        /// Line length in meters, 500 until a location tree supplies one. It also sizes the default
        /// tree and feeds every attenuation-factor calculation.
        /// </summary>
        private double _lineLenght = 500;
        /// <summary>
        /// Propagation factor handed to GetPulseLocation. LoadLocationTree replaces it with the
        /// channel wrapper's VOP unless that is NaN, and SaveDatabase stores it back with the tree.
        /// </summary>
        private double _shortFactor = 1.89;
        /// <summary>
        /// Static, so the pC/mV choice made in one window applies to every instance of this view
        /// model.
        /// </summary>
        private static bool isPc = true;
        private double _smin;
        private double _smax;
        private bool _isInitialized;
        private string _infoText = Privilix.Portable.Properties.Resources.VLFInfo;
        /// <summary>
        /// Attenuation in percent. The default 10 becomes ratio 0.1, which gives the same factor as
        /// SetDefaultAttenuationFactor's 1-to-0.1 call.
        /// </summary>
        private uint _att = 10;
        /// <summary>
        /// The PRPD grid is 128 by 128: the first index is the phase bin (0–360° scaled to 0–127)
        /// and the second is the amplitude bin.
        /// </summary>
        private const int PRPDMX = 128;
        private const int PRPDMY = 128;
        private bool _isRunning;
        private uint _selectedChannel = 0;
        private string _windowTitle = Privilix.Portable.Properties.Resources.VLFWindow;

        /// <summary>
        /// Keys of values that may show a trend. Sync passes this list to SetTestValueParameters.
        /// </summary>
        public List<int> Available { get; }
            = JalvaRel.IO.OnlineTest.OnlineTestValue.AvailableVLF().Select(i => i.Key).ToList();
            
        public ObservableCollection<MeasureInfo> SavedDatasets { get; }
            = new ObservableCollection<MeasureInfo>();
        public ObservableCollection<JalvaRel.IO.OnlineTest.OnlineTestValue> Values { get; }
            = new ObservableCollection<JalvaRel.IO.OnlineTest.OnlineTestValue>();
        /// <summary>
        /// Trend store keyed by a numeric type: 0 is peak amplitude, 2 is PDI, 3 is register 9960
        /// divided by 10, 5 is frequency, and 9 and 10 are located amplitude and distance. In
        /// playback it is replaced by the player's storage.
        /// </summary>
        public JalvaRel.IO.OnlineTest.OnlineTestValueStorage Storage { get; private set; }
            = new JalvaRel.IO.OnlineTest.OnlineTestValueStorage();

        public VLFOptions Options { get; private set; } = new VLFOptions();

        /// <summary>
        /// When false, ResetTdrTrigger does nothing and Reader_NewTdr drops every TDR event.
        /// </summary>
        public bool CanResetTdrTrigger { get; set; } = true;
        /// <summary>
        /// Trigger level in millivolts for both polarities. Clear restores it to 5000.
        /// </summary>
        public int CurrentTdrTriggerMv { get; set; } = 5000;

        private object TdrLock
        {
            get;
        } = new object();

        public Stopwatch TdrProcessWatch
        {
            get;
        } = new Stopwatch();

        /// <summary>
        /// One pulse divider per TDR item Id, created on first sight in AddTdr. Only Clear empties
        /// it, so groups keep growing between clears.
        /// </summary>
        private ConcurrentDictionary<int, FixedPulseGroupDivider> PulseAccumulator
        {
            get;
        } = new ConcurrentDictionary<int, FixedPulseGroupDivider>();

        /// <summary>
        /// Amplitude/distance pairs produced by AutoAnalysis during live tests and by
        /// Player_NewStorageValues during playback.
        /// </summary>
        public List<(double amp, double meters)> PendingLocationData { get; } = new List<(double amp, double meters)>();
        public object Lock { get; } = new object();

        public List<KeyValuePair<DateTime, double>> PeakAmp { get; } = new List<KeyValuePair<DateTime, double>>();
        public double PeakAmpSpan { get; set; } = 300;
        public Stopwatch PrpdWatch { get; } = new Stopwatch();
        /// <summary>
        /// PrpdMin and PrpdMax start inverted so that the first pulse batch always widens the range
        /// and so defines it.
        /// </summary>
        public double PrpdMin { get; private set; } = double.MaxValue;
        public double PrpdMax { get; private set; } = double.MinValue;
        public uint[,] Prpd { get; private set; } = new uint[PRPDMX, PRPDMY];

        /// <summary>
        /// 600 seconds; Storage.Cleanup drops trend points older than this.
        /// </summary>
        public double KeepTrendSeconds { get; } = TimeSpan.FromMinutes(10).TotalSeconds;
        
        /// <summary>
        /// Restarted whenever the sine (cycle) count seen in the data changes.
        /// </summary>
        public Stopwatch TimeFromLactCycleChanged { get; } = new Stopwatch();

        public JalvaRel.Server.Diagnostic.Charts.MonitorDataBuffer PrpdBuffer { get; }
            = new JalvaRel.Server.Diagnostic.Charts.MonitorDataBuffer();

        public List<string> ChannelNames { get; } = new List<string>();

        /// <summary>
        /// The order matters here. GetRecFolder also sets RecFolder, and its path becomes
        /// RootDirectory. Options are read for the measure's time, or the current time when live.
        /// OnCalibrationFinished(false) copies the stored percentage into Att without recomputing
        /// the factor. The schematic database is pointed at the root before the tree for channel 0
        /// is loaded.
        /// </summary>
        public VLFWindowViewModel(JalvaRel.IO.IDeviceConnection connection, 
            Action<MonitorDataObtainedEventArgs, MonitorData, List<(double amp, double angle, int sinCount)>, int> 
                dataCallback,
            Action syncCallback,
            MeasureInfo measure)
        {
            CurrentMeasure = measure;
            CurrentConnecrion = connection;
            SyncCallback = syncCallback;
            DataCallback = dataCallback;
            Device = GetDevice(CurrentConnecrion);

            // Only three names exist, so SelectedChannelName returns null for channel 3 and above.
            for (int i = 0; i < 3; i++)
            {
                ChannelNames.Add($"{Privilix.Portable.Properties.Resources.Channel} {i + 1}");
            }

            RootDirectory = GetRecFolder();
            // A playback measure reads the options valid at its recording time rather than the
            // current ones.
            Options = VLFOptions.FromDirectory(RootDirectory, measure == null ? DateTime.Now : measure.Time);
            OnCalibrationFinished(false);

            JalvaRel.Location.LocationShematicDatabase.SavePath = RootDirectory;
            JalvaRel.Location.LocationShematicDatabase.Root = RootDirectory;

            Tree = LoadLocationTree(SelectedChannel);
        }

        public string RootDirectory { get; }

        /// <summary>
        /// Stored in application settings, so it persists across sessions. AutoAnalysis compares
        /// pulse frequency with it to decide whether a near-zero location is moved to the cable
        /// end.
        /// </summary>
        public double VLFFrequencyThreshold
        {
            get => Privilix.Portable.Properties.Settings.Default.VLFFrequencyThreshold;
            set
            {
                Privilix.Portable.Properties.Settings.Default.VLFFrequencyThreshold = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Also notifies LineLenght and ShortFactor, because loading a tree changes both fields
        /// directly.
        /// </summary>
        public JalvaRel.Location.LocationTree Tree
        {
            get => _tree;
            set
            {
                _tree = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(LineLenght));
                OnPropertyChanged(nameof(ShortFactor));
            }
        }

        /// <summary>
        /// Gets the schematic for one channel from the location database, loading the collection
        /// again only when the root path changed. A found wrapper supplies the tree, its VOP
        /// becomes the short factor, and the tree's maximum distance becomes the line length. When
        /// there is no database or no wrapper, a default tree with one enabled sensor on the
        /// channel is built from the current length. Any exception yields null, and SelectElements
        /// then returns no joints.
        /// </summary>
        private JalvaRel.Location.LocationTree LoadLocationTree(uint channel)
        {
            try
            {
                JalvaRel.Location.LocationTree result = null;
                if (JalvaRel.Location.LocationShematicDatabase.IsDefined)
                {
                    // The collection is cached per root path, so switching roots forces a reload.
                    if (_database == null
                        || _databasePath != JalvaRel.Location.LocationShematicDatabase.Root)
                    {
                        _database = JalvaRel.Location.LocationShematicDatabase.Load();

                        // A failed load leaves an empty collection and does not record the path,
                        // so the next call tries loading again.
                        if (_database == null)
                        {
                            _database = new JalvaRel.Location.LocationTreeWrappeerCollection();
                        }
                        else
                        {
                            _databasePath = JalvaRel.Location.LocationShematicDatabase.Root;
                        }
                    }

                    LocationTreeWrappeer wrappeer = null;
                    if (_database != null)
                    {
                        wrappeer = _database.GetWrapper(new uint[] { channel });
                        if (wrappeer != null)
                        {
                            result = wrappeer.Tree;
                        }
                    }

                    if (wrappeer != null && result != null)
                    {
                        // A NaN VOP keeps the previous short factor instead of overwriting it.
                        if (!double.IsNaN(wrappeer.VOP))
                        {
                            _shortFactor = wrappeer.VOP;
                            OnPropertyChanged(nameof(ShortFactor));
                        }

                        _lineLenght = result.MaxDistance();
                        OnPropertyChanged(nameof(LineLenght));
                    }
                }

                if (result == null)
                {
                    result = LocationTree.Default(new List<SensorDefinition>
                    {
                        new SensorDefinition { Channel = channel, IsEnabled = true, Key = "SENSOR" }
                    }, _lineLenght);
                }

                return result;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Changing the length only fills in an attenuation factor when none is set or it is NaN.
        /// An existing factor computed for the old length stays as it is.
        /// </summary>
        public double LineLenght
        {
            get => _lineLenght;
            set
            {
                if (_lineLenght != value)
                {
                    _lineLenght = value;
                    OnPropertyChanged();
                    SetDefaultAttenuationFactor();
                }
            }
        }
        public double ShortFactor
        {
            get => _shortFactor;
            set
            {
                if (_shortFactor != value)
                {
                    _shortFactor = value;
                    OnPropertyChanged();
                }
            }
        }

        public string WindowTitle
        {
            get => _windowTitle;
            set
            {
                _windowTitle = value;
                OnPropertyChanged();
            }
        }

        public OnlineTestPlayerComplex Player { get; set; }

        /// <summary>
        /// Live mode with a player present counts as recording, because ToggleRecording creates the
        /// player when recording starts and discards it when recording stops.
        /// </summary>
        public bool IsRecording
        {
            get
            {
                return !IsPlayback && Player != null;
            }
        }

        /// <summary>
        /// Play is possible only in playback while the player is paused. PanPause is simply its
        /// negation.
        /// </summary>
        public bool CanPlay
        {
            get
            {
                if (IsPlayback)
                {
                    return Player?.PdPlayer?.IsPaused == true;
                }

                return false;
            }
        }

        public bool PanPause
        {
            get
            {
                return !CanPlay;
            }
        }

        public void TogglePausePlay()
        {
            if (IsPlayback)
            {
                if (Player?.PdPlayer != null)
                {
                    Player.PdPlayer.IsPaused = !Player.PdPlayer.IsPaused;
                    OnPropertyChanged(nameof(CanPlay));
                    OnPropertyChanged(nameof(PanPause));
                }
            }
        }

        /// <summary>
        /// The first call creates a player that buffers into a temp folder. The second call saves
        /// that buffer into the recording folder, registers it as a new measure and lists it in
        /// SavedDatasets. Player is cleared in a finally block, so a failed save still ends
        /// recording. Playback or a missing Storage returns at once, while IsBusy and IsRecording
        /// are still updated.
        /// </summary>
        public async Task ToggleRecording()
        {
            try
            {
                IsBusy = true;

                if (IsPlayback)
                {
                    return;
                }

                if (Storage == null)
                {
                    return;
                }

                if (Player == null)
                {
                    string temp = Path.Combine(Path.GetTempPath(), "online-pd-test-vlf");
                    if (!Directory.Exists(temp))
                    {
                        Directory.CreateDirectory(temp);
                    }

                    // Building the player runs on the thread pool, keeping the caller's thread
                    // free during its setup.
                    Player = await Task.Run(() =>
                    {
                        return new OnlineTestPlayerComplex(new OnlineTestSettings(), Storage, temp);
                    });
                }
                else
                {
                    try
                    {
                        await Player.SaveToAsync(GetRecFolder());
                        MeasureInfo mm = new MeasureInfo(
                                                     RecFolder,
                                                     Player.CreationTime,
                                                     true);
                        // The header is read back from the saved files so the new entry shows the
                        // same parameters as one loaded from disk.
                        mm.HeaderParameters = mm.LoadHeaderParameters();
                        RecFolder.Measures.Add(mm);
                        // AllChildren is reset after adding the measure so views built from it
                        // pick up the new entry.
                        RecFolder.AllChildren.Reset();
                        SavedDatasets.Add(mm);
                    }
                    finally
                    {
                        Player = null;
                    }
                }
            }
            finally
            {
                IsBusy = false;
                OnPropertyChanged(nameof(IsRecording));
            }
        }

        public DeviceFolder RecFolder { get; private set; }

        /// <summary>
        /// The folder is looked up in this order: the opened measure's parent; the connection
        /// itself if it is a folder; a "Recording" child of the device matched case-insensitively;
        /// or a new folder created on the device. This returns null when the connection is neither
        /// a device nor a folder. The first branch sets RecFolder to the measure's parent.
        /// </summary>
        public string GetRecFolder()
        {
            if (CurrentMeasure?.Parent != null)
            {
                RecFolder = CurrentMeasure.Parent;
                return CurrentMeasure.Parent.GetFullPath();
            }

            string recFolderName = Privilix.Portable.Properties.Resources.Recording;
            RecFolder = CurrentConnecrion as DeviceFolder;

            if (RecFolder != null)
            {
                return RecFolder.GetFullPath();
            }

            PortableDevice pd = CurrentConnecrion as PortableDevice;
            if (pd == null)
            {
                return null;
            }

            RecFolder = pd.Children.FirstOrDefault(c => c.Name.ToLowerInvariant() == recFolderName.ToLowerInvariant());
            if (RecFolder != null)
            {
                return RecFolder.GetFullPath();
            }

            // The new folder is added to the device's children before CreateSelf, so it is part of
            // the device tree when it is created.
            RecFolder = new DeviceFolder(pd, null)
            {
                Name = recFolderName
            };
            pd.Children.Add(RecFolder);
            RecFolder.CreateSelf();
            return RecFolder.GetFullPath();
        }

        public PortableDevice Device { get; }
        /// <summary>
        /// A device connection is returned as is, a folder yields its parent device, and anything
        /// else yields null.
        /// </summary>
        private static PortableDevice GetDevice(IDeviceConnection connection)
        {
            PortableDevice device = connection as PortableDevice;
            if (device != null)
            {
                return device;
            }

            DeviceFolder folder = connection as DeviceFolder;
            if (folder != null)
            {
                return folder.ParentDevice;
            }

            return null;
        }

        /// <summary>
        /// Joints on the tree's main path, each with its absolute distance along the line. Both the
        /// report and GetPulseLocation use this array.
        /// </summary>
        private JalvaRel.Data.RFM.CWTReflectometer.LineElement[] SelectElements()
        {
            if (Tree == null)
            {
                return new JalvaRel.Data.RFM.CWTReflectometer.LineElement[] { };
            }

            return Tree.GetMainPath()
                    .Where(p => p.Type == JalvaRel.Location.LocationTreeItemType.Joint)
                    .Select(i => new JalvaRel.Data.RFM.CWTReflectometer.LineElement
                    {
                        Type = i.JointType,
                        Meters = Tree.AbsDistance(i)
                    })
                    .ToArray();
        }

        public MeasureInfo CurrentMeasure { get; }
        /// <summary>
        /// Playback means a measure was passed in without a connection. IsOnline is its negation.
        /// </summary>
        public bool IsPlayback
        {
            get
            {
                return CurrentMeasure != null
                    && CurrentConnecrion == null;
            }
        }
        public bool IsOnline
        {
            get
            {
                return !IsPlayback;
            }
        }

        public bool IsPc
        {
            get
            {
                return isPc;
            }
            set
            {
                if (isPc != value)
                {
                    isPc = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(AmpUnits));
                }
            }
        }
        public string AmpUnits
        {
            get
            {
                if (IsPc)
                {
                    return JalvaRel.Server.Diagnostic.Tools.Properties.Resources.PC;
                }
                else
                {
                    return JalvaRel.Server.Diagnostic.Tools.Properties.Resources.mV;
                }
            }
        }

        public Action SyncCallback { get; private set; }
        public Action<MonitorDataObtainedEventArgs, MonitorData, List<(double amp, double angle, int sinCount)>, int> DataCallback { get; private set; }
        public IDeviceConnection CurrentConnecrion { get; }
        public IMonitoringDataReader Reader { get; private set; }

        public double Smin
        {
            get { return _smin; }
            set
            {
                _smin = value;
                OnPropertyChanged();
            }
        }
        public double Smax
        {
            get { return _smax; }
            set
            {
                _smax = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// The slider value is the player's current time in ticks, and 0 when live or when no
        /// player is loaded. Setting it seeks the player and raises ClearNeeded so views drop data
        /// from before the jump.
        /// </summary>
        public double SVal
        {
            get
            {
                if (!IsPlayback || Player?.PdPlayer == null)
                {
                    return 0;
                }

                return Player.PdPlayer.Time.Ticks;
            }
            set
            {
                if (IsPlayback)
                {
                    if (Player?.PdPlayer != null)
                    {
                        Player.PdPlayer.Time = new DateTime((long)value);
                        ClearNeeded?.Invoke(this, new EventArgs());
                    }
                }
            }
        }
        public event EventHandler ClearNeeded;
        public void UpdateSlider()
        {
            OnPropertyChanged(nameof(SVal));
            OnPropertyChanged(nameof(SText));
        }

        public void SaveDatabase()
        {
            try
            {
                SaveDatabase(Tree);
            }
            catch
            {

            }
        }
        /// <summary>
        /// Stores the tree under the selected channel key together with the current short factor,
        /// then saves the whole collection. Without a defined database, a loaded collection or a
        /// tree it does nothing. The public overload swallows any exception from this.
        /// </summary>
        private void SaveDatabase(JalvaRel.Location.LocationTree tree)
        {
            if (JalvaRel.Location.LocationShematicDatabase.IsDefined
                && _database != null
                    && SelectedChannel >= 0
                        && tree != null)
            {
                _database.SetTree(tree, _shortFactor, new uint[] { SelectedChannel });
                JalvaRel.Location.LocationShematicDatabase.Save(_database);
            }
        }

        /// <summary>
        /// Elapsed playback time from Smin, rounded to whole seconds: 90.6 s after the start shows
        /// as 00:01:31. It is null when live.
        /// </summary>
        public string SText
        {
            get
            {
                if (!IsPlayback || Player?.PdPlayer == null)
                {
                    return null;
                }

                return TimeSpan.FromSeconds(Math.Round((new DateTime((long)SVal) - new DateTime((long)Smin)).TotalSeconds)).ToString();
            }
        }

        public bool IsInitialized
        {
            get { return _isInitialized; }
            set
            {
                _isInitialized = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CanLaunch));
            }
        }
        public bool CanLaunch
        {
            get
            {
                return !IsInitialized;
            }
        }

        public string InfoText
        {
            get { return _infoText; }
            set
            {
                _infoText = value;
                OnPropertyChanged();
            }
        }

        public VLFOptions OptionsOriginal { get; private set; }

        /// <summary>
        /// A changed value recomputes the calibration factor through ResetAttenuationFactor.
        /// </summary>
        public uint Att
        {
            get => _att;
            set
            {
                if (_att != value)
                {
                    _att = value;
                    // Values above 100 are reassigned through the setter itself, so 150 ends up
                    // stored as 100.
                    if (_att > 100)
                    {
                        Att = 100;
                    }
                    OnPropertyChanged();
                    ResetAttenuationFactor();
                }
            }
        }
        /// <summary>
        /// Skips the work when the stored percentage already rounds to Att. Otherwise the factor is
        /// 2·L/ln(Att/100). For Att 10 and L 500 that is 1000/ln(0.1) ≈ −434.3. Att 100 makes ln(1)
        /// = 0 and an infinite factor, which leaves amplitudes unchanged in
        /// CalculateActualAmplitude. Failures leave Options untouched.
        /// </summary>
        public void ResetAttenuationFactor()
        {
            try
            {
                if (this.Options.AttenuationFactorPercent != null
                    && (uint)Math.Round(this.Options.AttenuationFactorPercent.Value) == Att)
                {
                    return;
                }

                this.Options.CalibrationFactor = this.CalculateAttenuationFactor(Att / 100d, this.LineLenght);
                this.Options.AttenuationFactorPercent = Att;
            }
            catch
            {

            }
        }

        /// <summary>
        /// Copies the stored percentage into Att. With reset, the setter recomputes the factor;
        /// without reset, only the field and its notification change. Either way OptionsOriginal
        /// becomes the baseline that SaveOptions compares against.
        /// </summary>
        public void OnCalibrationFinished(bool reset = true)
        {
            if (Options.AttenuationFactorPercent != null)
            {
                if (reset)
                {
                    Att = (uint)Math.Round(Options.AttenuationFactorPercent.Value);
                }
                else
                {
                    _att = (uint)Math.Round(Options.AttenuationFactorPercent.Value);
                    OnPropertyChanged(nameof(Att));
                }
            }
            OptionsOriginal = Options.Clone();
        }

        /// <summary>
        /// Playback loads the recorded measure into a player, sets the slider range and title, and
        /// hooks its events. Live mode stops any previous reader and requires the device to answer
        /// "VLFSYNC 1". It then configures and starts a reader for the selected channel, copies
        /// warning and alarm levels from its setup, subscribes handlers and clears all state.
        /// IsBusy is reset even when an exception escapes.
        /// </summary>
        public async Task InitAsync()
        {
            try
            {
                IsBusy = true;

                Values.Clear();
                if (IsPlayback)
                {
                    InfoText = Privilix.Portable.Properties.Resources.VLFWaiting;
                    string onlineTestInfoPath;
                    // A measure without online test info cannot be played back, so this throws
                    // before any player is created.
                    if (!CurrentMeasure.HasOnlineTestInfo(out onlineTestInfoPath))
                    {
                        throw new Exception("Can't find online test info!");
                    }

                    Player = await Task.Run(() =>
                    {
                        return new OnlineTestPlayerComplex(CurrentMeasure.FileName, onlineTestInfoPath);
                    });
                    await Player.LoadAsync();
                    Smin = Player.PdPlayer.Min.Ticks;
                    Smax = Player.PdPlayer.Max.Ticks;
                    Storage = Player.Storage;
                    // The title duration is Max − Min truncated to whole seconds, so 125.9 s shows
                    // as 00:02:05.
                    TimeSpan t = TimeSpan.FromSeconds((int)(new TimeSpan((Player.PdPlayer.Max.Ticks - Player.PdPlayer.Min.Ticks))).TotalSeconds);
                    Player.PdPlayer.NewDataObtained += new MonitorDataObtainedEventHandler(Reader_NewDataObtained);
                    Player.PdPlayer.Overflow += PdPlayer_Overflow;
                    Player.NewStorageValues += Player_NewStorageValues;
                    WindowTitle = $"{Privilix.Portable.Properties.Resources.VLFWindow} ({CurrentMeasure.Time}, {t})";
                    return;
                }

                // Stopping first detaches handlers from an earlier reader so events are not
                // delivered twice after a re-init.
                await StopAsync();

                using (Modbus.Device.ModbusMaster master = await Task.Run(() => GetMaster()))
                {
                    string vlfSync = await Task.Run(() => SettingsManager.F71(
                        CurrentConnecrion,
                        master,
                        "VLFSYNC ?;"));

                    // The check is case-insensitive on the reply. A null reply or one without
                    // "VLFSYNC 1" aborts initialization with the mode-disabled message.
                    if (vlfSync?.ToUpperInvariant().Contains("VLFSYNC 1") != true)
                    {
                        throw new Exception(Privilix.Portable.Properties.Resources.VLFModeDisabled);
                    }
                }

                // This reader type is switched to VLF mode without a frequency table before it
                // starts.
                this.Reader = JalvaRel.IO.F73.MonitoringDataReaderPlugins.GetMonitorDataReader(this.CurrentConnecrion.DeviceType);
                if (this.Reader as Cdm6153045OnlineReader is Cdm6153045OnlineReader cdm)
                {
                    cdm.FrequencyTableAvailable = false;
                    cdm.IsVLF = true;
                }

                Reader.SlaveAddress = this.CurrentConnecrion.ValdConnection.ModbusAddress;
                Reader.SelectedChannel = (int)SelectedChannel;

                Reader.Callback = GetMaster;
                // Battery info is read through the reader's master only when Start reports
                // success.
                if (await Task.Run(() => this.Reader.Start()))
                {
                    await Task.Run(() => BatteryCallback(Reader.Master));

                }
                if (Reader as JalvaRel.IO.F73.Cdm6153045OnlineReader is JalvaRel.IO.F73.Cdm6153045OnlineReader cdmReader)
                {
                    Stopwatch watch = new Stopwatch();
                    watch.Start();
                    // The reader fills Setup on its own. This polls every 50 ms for up to 10 s and
                    // then continues without it if it never arrives.
                    while(!cdmReader.Setup.HasValue && watch.Elapsed.TotalSeconds < 10)
                    {
                        await Task.Delay(50);
                    }

                    if (cdmReader.Setup.HasValue)
                    {
                        // PpC entries 1 and 2 of the selected channel become the pC warning and
                        // alarm levels used by the amplitude gauge.
                        Options.PCWarning = cdmReader.Setup.Value.PDSetupInfo.ChannelSetup[(int)SelectedChannel].PpC[1];
                        Options.PCAlarm = cdmReader.Setup.Value.PDSetupInfo.ChannelSetup[(int)SelectedChannel].PpC[2];
                    }
                }
                // Handlers are attached only after setup, so Clear below starts from a state no
                // event has touched yet.
                Reader.NewDataObtained += new MonitorDataObtainedEventHandler(Reader_NewDataObtained);
                Reader.BatteryCallback = BatteryCallback;
                Reader.NewTdr += new MonitorDataObtainedEventHandler(Reader_NewTdr);

                Clear();
                this.SetDefaultAttenuationFactor();
                IsInitialized = true;
                InfoText = Privilix.Portable.Properties.Resources.VLFWaiting;
            }
            finally
            {
                IsBusy = false;
            }
        }

        public async Task ReportAsync(MeasureInfo measure, string template, string fileName)
        {
            try
            {
                IsBusy = true;

                var report = new OnlineTestReportVlf();

                var elems = this.SelectElements();
                await report.ReportAsync(measure, template, fileName, this.LineLenght, elems);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Detaches callbacks and handlers, then disposes the reader on the thread pool. Removing
        /// with new delegate instances works because delegates with the same target and method
        /// compare equal. The finally block marks the window uninitialized and restores the idle
        /// info text even if disposal throws. Reader itself keeps its reference.
        /// </summary>
        public async Task StopAsync()
        {
            try
            {
                if (Reader != null)
                {
                    Reader.Callback = null;
                    Reader.NewDataObtained -= new MonitorDataObtainedEventHandler(Reader_NewDataObtained);
                    Reader.BatteryCallback = null;
                    Reader.NewTdr -= new MonitorDataObtainedEventHandler(Reader_NewTdr);
                }
                if (this.Reader != null)
                {
                    await Task.Run(() =>
                    {
                        this.Reader?.Dispose();
                    });

                }
            }
            finally
            {
                IsInitialized = false;
                this.InfoText = Privilix.Portable.Properties.Resources.VLFInfo;
            }
        }

        /// <summary>
        /// Arms TDR reading with two areas from the trigger up to 6000 mV, one per polarity. The
        /// default 5000 mV gives 5..6 V and −5..−6 V.
        /// </summary>
        public void ResetTdrTrigger()
        {
            if (!IsPlayback && CanResetTdrTrigger)
            {
                if (Reader?.TdrControl != null)
                {
                    this.Reader.TdrControl.ReadTdr = true;
                    this.Reader.TdrControl.Areas[0] = GetTdrAreaMv(CurrentTdrTriggerMv, 6000, true);
                    this.Reader.TdrControl.Areas[1] = GetTdrAreaMv(CurrentTdrTriggerMv, 6000, false);
                }
            }
        }

        /// <summary>
        /// Converts millivolts to volts and applies the sign after Abs, so from 5000 and to 6000
        /// give 5 and 6 for positive and −5 and −6 for negative. Phase is ignored.
        /// </summary>
        public static TdrArea GetTdrAreaMv(double from, double to, bool positive)
        {
            return new TdrArea()
            {
                MinAmp = Math.Abs(from / 1000) * (positive ? 1 : -1),
                MaxAmp = Math.Abs(to / 1000) * (positive ? 1 : -1),
                MinPhase = 1,
                MaxPhase = 359,
                IgnorePhase = true
            };
        }

        bool IsTdrProcessing
        {
            get;
            set;
        }

        /// <summary>
        /// Moves the heavy work to the thread pool so the reader's event thread is not held up.
        /// Events are dropped while CanResetTdrTrigger is false.
        /// </summary>
        private void Reader_NewTdr(object sender, MonitorDataObtainedEventArgs e)
        {
            try
            {
                if (e.Descriptor.Tdr != null
                    && CanResetTdrTrigger)
                {
                    Task.Factory.StartNew(AddTdr, e);
                }
            }
            catch
            {

            }
        }

        int SecondCounter
        {
            get;
            set;
        } = 0;
        /// <summary>
        /// Runs under TdrLock. It splits the event's TDR items by Id and adds each mean-centered
        /// trace to that Id's divider in parallel. About once a second, when no processing is
        /// running, it sends every group holding more than three pulses to ProcessTdr on another
        /// task.
        /// </summary>
        private void AddTdr(object state)
        {
            lock (TdrLock)
            {
                try
                {
                    MonitorDataObtainedEventArgs e = state as MonitorDataObtainedEventArgs;
                    if (e != null
                        && e.Descriptor.Tdr != null)
                    {
                        Parallel.ForEach(e.Descriptor.Tdr.Items.GroupBy(i => i.Id), g =>
                        {
                            FixedPulseGroupDivider divider = null;
                            if (!PulseAccumulator.TryGetValue(g.Key, out divider))
                            {
                                divider = new FixedPulseGroupDivider();
                                PulseAccumulator.TryAdd(g.Key, divider);
                            }

                            foreach (var i in g)
                            {
                                // Removing the mean cancels a DC offset before grouping: samples 1
                                // and 3 (mean 2) become −1 and 1.
                                double average = 0;
                                for(int j = 0; j < i.TDR.Length; j++)
                                {
                                    average += i.TDR[j];
                                }
                                average /= i.TDR.Length;

                                for(int j = 0; j < i.TDR.Length; j++)
                                {
                                    i.TDR[j] -= average;
                                }

                                // The trace is changed in place, so the event's item also holds
                                // the centered samples afterwards.
                                divider.AddPulse(i.TDR, true, i.Owner.Dt, 0.75, 32);
                            }
                        });

                        // The watch starts on the first batch, so the first processing happens
                        // about a second after TDR data begins.
                        if (!TdrProcessWatch.IsRunning)
                        {
                            TdrProcessWatch.Start();
                        }

                        if (TdrProcessWatch.Elapsed.TotalSeconds > 1
                            && !IsTdrProcessing
                            && PulseAccumulator.Count > 0)
                        {
                            TdrProcessWatch.Restart();
                            // The group list is built here under TdrLock, but the new task also
                            // takes TdrLock and so waits until this call returns.
                            Task.Factory.StartNew(ProcessTdr, PulseAccumulator
                                .SelectMany(i => i.Value.Groups)
                                .Where(g => g.Count > 3)
                                .ToList());
                            SecondCounter++;
                            if(SecondCounter > 60)
                            {
                                SecondCounter++;
                            }
                        }
                    }
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Processes one batch of pulse groups under TdrLock, with IsTdrProcessing checked before
        /// and after taking the lock so overlapping calls return at once. Each group's
        /// representative trace is CWT-processed in parallel to find candidate pulses, and groups
        /// with at least two strong candidates are handed to AutoAnalysis. The flag is cleared in
        /// finally, so a failed batch does not block later ones.
        /// </summary>
        private void ProcessTdr(object state)
        {
            if (!(state is List<FixedPulseGroup> tdr))
            {
                return;
            }

            if (IsTdrProcessing)
            {
                return;
            }

            lock (TdrLock)
            {
                if (IsTdrProcessing)
                {
                    return;
                }

                try
                {
                    IsTdrProcessing = true;

                    // Every group is assumed to share one sample spacing, taken from the first
                    // group; an empty list gives 0 and produces no results.
                    var dt = tdr.Select(i => i.Dt).FirstOrDefault();
                    var grouped = new OnlineTDRCollection
                    {
                        Dt = dt
                    };

                    var tdrResult = new List<TdrProcessingResult>();

                    Parallel.ForEach(tdr, group =>
                    {
                        var measureData = group.Back();
                        var ts = measureData.ToArray();
                        var proc = new CWTSignalProcessor(measureData, group.Dt, true);

                        List<PulseSubdvisionResult> pulses = null;
                        double[] filtered = null;

                        FullParallel.Single(proc, 32 << 20, cwt =>
                        {
                            proc.Process();
                            pulses = proc.FindPulses(out filtered, group.Dt, this._lineLenght, (int)(450 / dt), true);
                        });

                        var sub = new OnlineTDR(grouped)
                        {
                            TDR = ts
                        };
                        // Amplitude is the largest absolute sample times the current sensitivity
                        // and 1000, the same scaling GetAmp uses in pC mode.
                        var calcedAmp = measureData.Max(i => Math.Abs(i)) * CurrentSens * 1000;
                        
                        // Parallel workers share grouped and tdrResult, so both are changed only
                        // inside this lock.
                        lock (grouped)
                        {
                            grouped.Items.Add(sub);

                            // Keeps the four highest-amplitude candidates and re-sorts them by
                            // arrival time. A group with one candidate cannot give a delay and is
                            // dropped.
                            if (pulses.Count > 1)
                            {
                                var filteredPulses = pulses
                                                     .OrderByDescending(p => p.Amp)
                                                     .Take(4)
                                                     .OrderBy(i => i.ActualTime)
                                                     .ToList();

                                if (filteredPulses.Count > 1)
                                {
                                    tdrResult.Add(new TdrProcessingResult
                                    {
                                        SourceGroup = null,
                                        Processor = proc,
                                        PossiblePulses = filteredPulses,
                                        Source = sub,
                                        CalculatedAmp = calcedAmp
                                    });
                                }
                            }
                        }
                    });

                    if (tdrResult.Count > 0)
                    {
                        AutoAnalysis(tdrResult, dt);
                    }
                }
                catch
                {

                }
                finally
                {
                    IsTdrProcessing = false;
                }
            }
        }

        /// <summary>
        /// Fills in a factor only when none exists or it is NaN, using a 1-to-0.1 ratio. For L 500
        /// that gives 1000/ln(0.1) ≈ −434.3.
        /// </summary>
        public void SetDefaultAttenuationFactor()
        {
            if (Options.CalibrationFactor == null ||
                double.IsNaN(Options.CalibrationFactor.Value))
            {
                this.Options.CalibrationFactor = CalculateAttenuationFactor(1, 0.1, this.LineLenght);
            }
        }

        /// <summary>
        /// Factor = 2·L/ln(aRef/aMain), with the 2·L path length of a round trip. With aMain 1 and
        /// aRef 0.1 the logarithm is negative, so the factor is negative.
        /// </summary>
        public static double CalculateAttenuationFactor(double aMain, double aRef, double l)
        {
            return (2 * l) / Math.Log(aRef / aMain);
        }

        /// <summary>
        /// Same formula with the ratio given directly, used with Att/100.
        /// </summary>
        public double CalculateAttenuationFactor(double ratio, double l)
        {
            return (2 * l) / Math.Log(ratio);
        }

        /// <summary>
        /// Without a usable factor the amplitude is returned unchanged. A location within 5% of the
        /// line end is halved: with L 500, m 480 is within 25 m, so it gives a/2. Otherwise it
        /// returns a·e^(−m/k). With k ≈ −434.3 and m 250 this multiplies by about 1.78.
        /// </summary>
        public static double CalculateActualAmplitude(double a, double m, double? k, double l)
        {
            if (k == null || double.IsNaN(k.Value))
            {
                return a;
            }

            if (Math.Abs(l - m) < l * 0.05)
            {
                return a / 2;
            }

            return a * Math.Pow(Math.E, -(m / k.Value));
        }

        /// <summary>
        /// Turns each result's candidate pulses into delays relative to the main cluster and asks
        /// GetPulseLocation for a distance along the joints. Near-zero distances with low pulse
        /// frequency move to the cable end, negatives clamp to 0, and NaN is dropped. Surviving
        /// pairs are corrected by CalculateActualAmplitude and written to PendingLocationData and
        /// to Storage keys 9 and 10. Exceptions discard the whole batch.
        /// </summary>
        private void AutoAnalysis(List<TdrProcessingResult> pulses, double dt)
        {
            double maxValid = double.MinValue;
            try
            {
                var elements = SelectElements();
                List<(double amp, double meters)> results = new List<(double amp, double meters)>();
                Parallel.ForEach(pulses, group =>
                {
                    var probPulses = new List<CalculatedPulseDelay>();
                    // Delays count from the earliest candidate in seconds: candidates at samples
                    // 100, 140 and 180 with dt 1e-8 give 0, 4e-7 and 8e-7.
                    var min = group.PossiblePulses.Min(i => i.ActualTime);
                    var mainOffset = 0.0;

                    foreach (var pulse in group.PossiblePulses)
                    {
                        var p = new CalculatedPulseDelay
                        {
                            Amp = pulse.Magnitude,
                            Delay = (pulse.ActualTime - min) * dt
                        };

                        probPulses.Add(p);

                        if (pulse.IsMainCluster)
                        {
                            mainOffset = p.Delay;
                        }
                    }

                    // Delays are then shifted so the main cluster sits at zero. If the candidate
                    // at 140 is main, the delays become −4e-7, 0 and 4e-7, and each keeps 4e-7 as
                    // its offset.
                    foreach (var p in probPulses.ToArray())
                    {
                        p.Delay -= mainOffset;
                        p.Offset = mainOffset;
                    }

                    //Мы расчитываем положение, если найденная частота в диапазоне
                    //Иначе расчитывем как будто оно на конце кабеля
                    var freq = PulseFrequencyCalculator.GetFrequencyMhz(group.Source.TDR, dt, true);
                    double sumMeters = JalvaRel.Data.RFM.CWTReflectometer.GetPulseLocation(elements, probPulses,
                        this._lineLenght, this._shortFactor,
                        0, 10, out maxValid, false);

                    // With L 500, a result below 25 m whose frequency is under the threshold is
                    // placed at 500 m instead.
                    if ((sumMeters < this._lineLenght * 0.05)
                        && freq < VLFFrequencyThreshold)
                    {
                        sumMeters = _lineLenght;
                    }

                    if (sumMeters < 0)
                    {
                        sumMeters = 0;
                    }

                    // Workers add to one list, so results are appended under its lock.
                    lock (results)
                    {
                        if (!double.IsNaN(sumMeters))
                        {
                            results.Add((group.CalculatedAmp, sumMeters));
                        }
                    }
                });

                // Amplitudes are corrected here, after location, because the correction depends on
                // the distance found.
                lock (PendingLocationData)
                {
                    var time = DateTime.Now;
                    foreach (var result in results)
                    {
                        var m = result.meters;
                        var calcAmp = CalculateActualAmplitude(result.amp, m, Options.CalibrationFactor, LineLenght);
                        PendingLocationData.Add((calcAmp, m));
                        Storage.Append(calcAmp, time, 9);
                        Storage.Append(m, time, 10);
                        time = time.AddMilliseconds(0.5);
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Playback counterpart of AutoAnalysis: rebuilds an amplitude/distance pair from stored
        /// values of types 9 and 10 at one timestamp. A timestamp lacking either value adds
        /// nothing.
        /// </summary>
        private void Player_NewStorageValues(object sender, (DateTime timestamp, List<OnlineTestStoredValue> values) e)
        {
            try
            {
                double amp = double.NaN;
                double m = double.NaN;
                foreach(var i in e.values)
                {
                    switch (i.Type)
                    {
                        case 9: amp = i.Value; break;
                        case 10: m = i.Value; break;
                    }

                    if (i.Type == 9)
                    {
                        amp = i.Value;
                    }
                }

                if (double.IsNaN(amp)
                    || double.IsNaN(m))
                {
                    return;
                }

                PendingLocationData.Add((amp, m));
            }
            catch
            {

            }
        }

        /// <summary>
        /// Matches samples that are enabled, ready and on the selected channel.
        /// </summary>
        private bool IsValidChannelEvent(MonitorData d)
                => d.IsEnabled && d.IsReady && d.Channel == SelectedChannel;

        public Battery.DeviceComplexInfo BatteryInfo { get; private set; }

        public void OnBatteryInfoChanged()
        {
            OnPropertyChanged(nameof(BatteryInfo));
        }

        /// <summary>
        /// Both the reader and InitAsync call this. It returns the fresh battery info, or null on
        /// failure, in which case BatteryInfo keeps its previous value.
        /// </summary>
        private object BatteryCallback(Modbus.Device.ModbusMaster master)
        {
            try
            {
                this.BatteryInfo = DeviceInfoManager.GetBatteryInfo(CurrentConnecrion, master);
                return this.BatteryInfo;
            }
            catch
            {
                return null;
            }
        }

        public event EventHandler PlayerOverflow;
        private void PdPlayer_Overflow(object sender, EventArgs e)
        {
            PlayerOverflow?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Resets accumulated TDR groups, the trigger level, displayed values, the PRPD histogram
        /// and range, the stored trends, the PRPD buffer and the run flags, all under Lock so no
        /// data handler interleaves. The PRPD timer restarts, which resets the elapsed time in
        /// PrpdTitlte.
        /// </summary>
        public void Clear()
        {
            lock (Lock)
            {
                PulseAccumulator.Clear();
                CurrentTdrTriggerMv = 5000;
                foreach (var value in Values)
                {
                    value.Reset();
                }
                SyncCallback?.Invoke();
                Prpd = new uint[PRPDMX, PRPDMY];
                PrpdMin = double.MaxValue;
                PrpdMax = double.MinValue;
                PrpdWatch.Restart();
                Storage.ClearAll();
                IsRunning = false;
                DataReceived = false;
                PrpdBuffer.Clear();
            }
        }

        public bool IsRunning
        {
            get => _isRunning;
            set
            {
                if (_isRunning != value)
                {
                    _isRunning = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(IsStopped));
                }
            }
        }
        public bool IsStopped
        {
            get => !IsRunning;
        }

        /// <summary>
        /// Linear map from [min, max] to [minScale, maxScale], clamped at both ends. Scaling 90
        /// from 0..360 to 0..127 gives 31.75. An empty range (max == min) yields NaN or infinity
        /// and so returns minScale.
        /// </summary>
        private static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            double result;
            
            result = minScale + (((value - min) / (max - min)) * (maxScale - minScale));

            if (double.IsNaN(result)
                || double.IsInfinity(result))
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
        /// In pC mode the raw value is multiplied by sensitivity and 1000, otherwise only by 1000.
        /// For 0.002 with sensitivity 50 that gives 100 pC, or 2 mV.
        /// </summary>
        public double GetAmp(double amp)
        {
            if (IsPc)
            {
                return amp * CurrentSens * 1000;
            }
            return amp * 1000;
        }

        public double CurrentSens { get; set; }
        public bool DataReceived { get; private set; }
        public int CurrentSinCount { get; private set; } = 0;
        public double CurrentFreq { get; private set; } = 0;
        public double CurrentMaxPhase { get; private set; } = 0;

        /// <summary>
        /// The reader is retargeted at once, but the location tree is not reloaded here.
        /// </summary>
        public uint SelectedChannel
        {
            get => _selectedChannel;
            set
            {
                _selectedChannel = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(SelectedChannelName));
                if (Reader != null)
                {
                    Reader.SelectedChannel = (int)SelectedChannel;
                }
            }
        }

        public string SelectedChannelName
        {
            get
            {
                if (SelectedChannel >= ChannelNames.Count)
                {
                    return null;
                }

                return ChannelNames[(int)SelectedChannel];
            }
        }

        /// <summary>
        /// Handles one monitor sample on the selected channel. When live it records frequency and
        /// register 9960. It collects unblocked non-zero pulses, and with none it logs zero trends
        /// and reports the sine count of the last blocked or zero pulse. With pulses it logs peak
        /// amplitude and PDI, updates the sine count and the PRPD histogram, and feeds PrpdBuffer.
        /// Any existing player receives the event for recording.
        /// </summary>
        private async void Reader_NewDataObtained(object sender, MonitorDataObtainedEventArgs e)
        {
            var d = e.Descriptor.Data?.FirstOrDefault(m =>
                            m.IsEnabled && m.IsReady && m.Channel == SelectedChannel);
            if (d == null)
            {
                return;
            }

            // Sensitivity is taken from every accepted sample, and GetAmp and ProcessTdr use
            // whatever value is current.
            this.CurrentSens = d.Sens;
            lock (this.Lock)
            {
                if (!IsPlayback)
                {
                    Storage.Append(e.Descriptor.Freq, e.Descriptor.Time, 5);
                    CurrentFreq = e.Descriptor.Freq;

                    // Register 9960 is divided by 10 before it is stored as type 3, so a raw 125
                    // becomes 12.5.
                    Register pdi1 = e.Map.FirstOrDefault(r => r.Address == 9960);
                    if (pdi1 != null)
                    {
                        var vv = pdi1.Value;
                        if (vv != null)
                        {
                            Storage.Append(pdi1.Value.Value / 10.0, e.Descriptor.Time, 3);
                        }
                        
                    }
                }
            }

            // The peak-hold span is the period 1/f rounded: a 0.1 Hz test frequency gives 10.
            Storage.ResetPeakHold((int)Math.Round(1 / e.Descriptor.Freq));

            var pulses = new List<(double angle, double amp, int sinCount)>();
            int curSinCount = -1;
            // Blocked or zero-amplitude pulses do not enter the histogram but mark the current
            // sine count; the last one seen wins.
            foreach (var g in d.Pulses)
            {
                if (!g.IsBlocked && g.ActualAmplitude != 0)
                {
                    if (Math.Abs(g.ActualAmplitude) > 0)
                    {
                        pulses.Add((g.Phase, GetAmp(g.ActualAmplitude), g.SinCount));
                    }
                }
                else
                {
                    curSinCount = g.SinCount;
                }
            }

            // With no pulses the phase is NaN and the amplitude and PDI trends get zeros. The
            // callbacks fire only if some pulse gave a sine count.
            if (pulses.Count == 0)
            {
                CurrentMaxPhase = double.NaN;
                if (CurrentSinCount != curSinCount)
                {
                    CurrentSinCount = curSinCount;
                    TimeFromLactCycleChanged.Restart();
                }

                if (!IsPlayback)
                {
                    Storage.Append(0, e.Descriptor.Time, 0);
                    Storage.Append(0, e.Descriptor.Time, 2);
                    Storage.Cleanup(KeepTrendSeconds);
                }

                if (curSinCount >= 0)
                {
                    DataCallback?.Invoke(e, d, pulses, curSinCount);
                    SyncCallback?.Invoke();
                    DataReceived = true;
                    SyncCallback?.Invoke();
                }
            }

            // In playback the player exists too, so the event is handed to it as well.
            if (Player != null)
            {
                await Player.AppendAsync(e);
            }

            if (pulses.Count != 0)
                try
                {
                    lock (this.Lock)
                    {
                        DataReceived = true;
                        if (!this.IsPlayback)
                        {
                            // The trend stores the largest absolute amplitude of the batch, in the
                            // units GetAmp produced.
                            Storage.Append(pulses.Max(p => Math.Abs(p.Item2)), (e.Descriptor.Time), 0);
                            Storage.Append(d.PDI, e.Descriptor.Time, 2);
                            Storage.Cleanup(this.KeepTrendSeconds);
                        }

                        // The batch's highest sine count is taken as the current cycle; -1 tells
                        // DataCallback that pulses are present.
                        var sinCount = pulses.Max(p => p.sinCount);
                        if (CurrentSinCount != sinCount)
                        {
                            CurrentSinCount = sinCount;
                            TimeFromLactCycleChanged.Restart();
                        }

                        DataCallback?.Invoke(e, d, pulses, -1);

                        // The range is made symmetric around zero from the largest magnitude:
                        // pulses from −30 to 12 give −30..30.
                        double minAmp = pulses.Min(p => p.Item2);
                        double maxAmp = pulses.Max(p => p.Item2);
                        maxAmp = Math.Max(Math.Abs(minAmp), Math.Abs(maxAmp));
                        minAmp = -maxAmp;
                        
                        // The histogram is rebinned only when the new range is wider than the
                        // current one, so the range never shrinks until Clear.
                        if (minAmp < PrpdMin || maxAmp > PrpdMax)
                        {
                            var o = new uint[PRPDMX, PRPDMY];
                            // The byte count is 128 × 128 × 4, because each uint takes 4 bytes.
                            Buffer.BlockCopy(Prpd, 0, o, 0, PRPDMX * PRPDMY * 4);

                            for (int i = 0; i < PRPDMX; i++)
                            {
                                for (int j = 0; j < PRPDMY; j++)
                                {
                                    if (Prpd[i, j] > 0)
                                    {
                                        Prpd[i, j] = 0;
                                    }
                                }
                            }

                            for (int i = 0; i < PRPDMX; i++)
                            {
                                for (int j = 0; j < PRPDMY; j++)
                                {
                                    if (o[i, j] > 0)
                                    {
                                        // Each old amplitude bin is mapped back to its amplitude
                                        // and then into the new range. Widening −10..10 to −20..20
                                        // moves bin 127 (amplitude 10) to 95.25, rounded to 95.
                                        var jn = (int)Math.Round(Scale(Scale(j, 0, 127, PrpdMin, PrpdMax), minAmp, maxAmp, 0, 127));
                                        Prpd[i, jn] += o[i, j];
                                    }
                                }
                            }

                            PrpdMin = minAmp;
                            PrpdMax = maxAmp;
                        }

                        foreach (var pulse in pulses)
                        {
                            // Phase 180° gives 63.5, which Math.Round sends to 64. The amplitude
                            // is binned inside the current, possibly widened, range.
                            var i = (int)Math.Round(Scale(pulse.angle, 0, 360, 0, 127));
                            var j = (int)Math.Round(Scale(pulse.amp, PrpdMin, PrpdMax, 0, 127));
                            Prpd[i, j]++;
                        }
                    }
                    PrpdBuffer.Add(d.Channel, d, d.Timestamp, e.Descriptor);
                    SyncCallback?.Invoke();
                }
                catch
                {

                }
        }

        /// <summary>
        /// Histogram title with the time since the last Clear in whole seconds; Sync refreshes it.
        /// </summary>
        public string PrpdTitlte
        {
            get
            {
                return $"{JalvaRel.Server.Diagnostic.Tools.Properties.Resources.APHView} ({TimeSpan.FromSeconds(Math.Round(PrpdWatch.Elapsed.TotalSeconds))})";
            }
        }

        /// <summary>
        /// Sets formatting, units, titles and gauge ranges per value key. HasTrend is set from the
        /// list only when a non-empty list is passed, and keys 9 and 10 always lose their trend.
        /// </summary>
        public void SetTestValueParameters(JalvaRel.IO.OnlineTest.OnlineTestValue value, List<int> availableTrends, bool? peakAmp)
        {
            if (availableTrends != null && availableTrends.Count > 0)
            {
                value.HasTrend = availableTrends.Contains(value.Key);
            }

            value.UseGauge = true;
            value.PeakText = JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Peak.ToLowerInvariant();
            switch (value.Key)
            {
                case 3:
                    {
                        value.StringFormat = "{0:0.0}";
                        value.Units = Privilix.Portable.Properties.Resources.Kv;
                        value.Title = Privilix.Portable.Properties.Resources.Voltage;
                        value.Min = 0;
                        value.Max = 20;
                        value.DisplayValuePeak = true;
                    }
                    break;
                case 2:
                    {
                        value.StringFormat = "{0:0.0}";
                        value.Units = Privilix.Portable.Properties.Resources.UWT;
                        value.Title = Privilix.Portable.Properties.Resources.VLFTestPDI;
                        value.Min = 0;
                        value.Max = 100;
                        value.IsPeakHold = true;
                        value.DisplayValuePeak = true;
                    }
                    break;
                case 4:
                    {
                        value.StringFormat = "{0:0.000}";
                        value.Units = JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Ampers;
                        value.Title = Privilix.Portable.Properties.Resources.Current;
                    }
                    break;
                case 5:
                    {
                        value.StringFormat = "{0:0.00}";
                        value.Units = JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Hz;
                        value.Title = Privilix.Portable.Properties.Resources.OnlineTestFrequency;
                        value.Min = 0;
                        value.Max = 0.2;
                    }
                    break;
                case 0:
                    {
                        value.StringFormat = "{0:0}";
                        value.Units = JalvaRel.Server.Diagnostic.Tools.Properties.Resources.PC;
                        if (peakAmp == true)
                        {
                            value.Title = Privilix.Portable.Properties.Resources.OnlineTestPeakAmp;
                        }
                        else
                        {
                            value.Title = JalvaRel.Server.Diagnostic.Tools.Properties.Resources.AmplitudeQ02;
                        }

                        // The amplitude gauge runs from 0 to the pC warning level read from device
                        // setup or options, which also marks the end of the optimal range.
                        value.OptimalRangeStartValue = 0;
                        value.OptimalRangeEndValue = Options.PCWarning;
                        value.Min = 0;
                        value.Max = Options.PCWarning;
                        value.IsPeakHold = true;
                        value.DisplayValuePeak = true;
                    }
                    break;
                case 6:
                    {
                        value.StringFormat = "{0:0}";
                        value.Units = "°C";
                        value.Title = JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Temperature;
                    }
                    break;

                case 8:
                    {
                        value.StringFormat = "{0:0}";
                        value.Units = "°C";
                        value.Title = Privilix.Portable.Properties.Resources.WindingTemperature;
                    }
                    break;
                case 7:
                    {
                        value.StringFormat = "{0:0}";
                        value.Units = "%";
                        value.Title = JalvaRel.Server.Diagnostic.Tools.Properties.Resources.Humidity;
                    }
                    break;

                case 1:
                    {
                        value.StringFormat = "{0:0}";
                        value.Units = Privilix.Portable.Properties.Resources.OnlineTestPulesPerSec;
                        value.Title = JalvaRel.Server.Diagnostic.Tools.Properties.Resources.PulseCount;
                    }
                    break;

                case 9:
                    {
                        value.HasTrend = false;
                    }
                    break;

                case 10:
                    {
                        value.HasTrend = false;
                    }
                    break;
            }
        }

        /// <summary>
        /// Run on each refresh: updates the title and running state, and adds any storage value not
        /// yet shown with display parameters applied. New keys therefore appear only after the
        /// first sample that creates them. Errors are swallowed so a refresh never throws.
        /// </summary>
        public void Sync()
        {
            try
            {
                OnPropertyChanged(nameof(PrpdTitlte));
                IsRunning = DataReceived;

                foreach (var i in Storage.Values.Values)
                {
                    if (!Values.Any(v => v.Key == i.Key))
                    {
                        SetTestValueParameters(i, Available, true);
                        Values.Add(i);
                    }
                }

                PrpdBuffer.Keep(TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(1));
            }
            catch
            {

            }
        }

        /// <summary>
        /// Opens a new Modbus master on the connection, passing 1000 to CreateModbusMasterDelay;
        /// callers own and dispose it.
        /// </summary>
        private Modbus.Device.ModbusMaster GetMaster()
        {
            return this.CurrentConnecrion.ValdConnection.CreateModbusMasterDelay(1000);
        }

        /// <summary>
        /// Live sessions save changed options before the reader is disposed. Callbacks are cleared
        /// in finally so later reader events cannot reach a closed window.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (IsOnline)
                {
                    this.SaveOptions(false);
                }

                this.Reader?.Dispose();
            }
            catch
            {

            }
            finally
            {
                this.DataCallback = null;
                this.SyncCallback = null;
            }
        }

        /// <summary>
        /// Without forceSave, options are written only when they differ from the snapshot taken in
        /// OnCalibrationFinished; both paths stamp the save with the current time.
        /// </summary>
        public void SaveOptions(bool forceSave)
        {
            if (forceSave)
            {
                this.Options.SaveToDirectory(RootDirectory, DateTime.Now);
            }
            else if (!this.Options.IsSame(this.OptionsOriginal))
            {
                this.Options.SaveToDirectory(RootDirectory, DateTime.Now);
            }
        }
    }
}
