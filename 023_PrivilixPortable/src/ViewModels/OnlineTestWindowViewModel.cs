/*
 * Runs an online test window in one of two modes: live acquisition from a connected device, or
 * playback of a saved measurement. InitAsync picks the mode. Playback builds an
 * OnlineTestPlayerComplex from the measurement files. Live mode loads or creates settings, starts
 * a Modbus monitoring reader and an OnlineTestEnviroment, and that environment's value storage
 * becomes Storage. Every frame enters HandleNewDataObtained, which in live mode appends trend
 * values, always feeds the phase buffer, and then passes SyncNewData through SyncCallback to
 * update displayed values, threshold messages and autostart recording. Recording creates a player
 * over the shared Storage and later saves it into a recording folder on the device; saved
 * measurements can also be exported to a spreadsheet or a report.
 */
using JalvaRel;
using JalvaRel.Data;
using JalvaRel.Data.IXVANOR;
using JalvaRel.IO;
using JalvaRel.IO.Core;
using JalvaRel.IO.F73;
using JalvaRel.IO.OnlineTest;
using JalvaRel.Server.Diagnostic.Tools;
using Privilix.Portable;
using Privilix.Portable.Battery;
using Privilix.Portable.DataModel;
using Modbus.Device;
using netExtensionLib.Collections;
using netExtensionLib.Xml;
using PrpsDX.ViewModels;
using PrpsDX.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Resources = JalvaRel.Server.Diagnostic.Tools.Properties.Resources;

namespace Privilix.Portable.ViewModels
{
    /// <summary>
    /// IsPlayback depends on which constructor argument is null: a measure with no connection means
    /// playback, and anything else counts as online.
    /// </summary>
    public class OnlineTestWindowViewModel : BaseViewModel, IDisposable
    {
        #region Private constants

        /// <summary>
        /// Combined with the working directory in the constructor to form SettingsPath. Live mode
        /// reads this file, or writes default settings to it when it is missing.
        /// </summary>
        const string SETTINGS = "online-test-settings.xml";


        #endregion

        /// <summary>
        /// Only stores the arguments and resolves Device. No device or file I/O happens until
        /// InitAsync. In playback the connection is null, so Device is null as well.
        /// </summary>
        public OnlineTestWindowViewModel(IDeviceConnection connection, MeasureInfo measure, Action<Action<MonitorDataObtainedEventArgs, MonitorData>, MonitorDataObtainedEventArgs, MonitorData> syncCallback, string workingDirectory, Action<MonitorDataObtainedEventArgs> newDataCallback)
        {
            CurrentConnecrion = connection;
            CurrentMeasure = measure;
            Device = GetDevice(CurrentConnecrion);
            SyncCallback = syncCallback;
            SettingsPath = Path.Combine(workingDirectory, SETTINGS);
            NewDataCallback = newDataCallback;
        }

        #region Public properties

        string _message;
        /// <summary>
        /// SyncNewData sets this to a text describing the thresholds for the current voltage range,
        /// or to null when no range matches. Change notification is raised only when the text
        /// actually differs.
        /// </summary>
        public string Message
        {
            get => _message;
            set
            {
                if (_message == value) return;
                _message = value;
                OnPropertyChanged(nameof(Message));
            }
        }


        /// <summary>
        /// Drives autostart. InitAsync sets it to Waiting in live mode, and SyncNewData moves it to
        /// Started and then Stopped. Once it is Stopped, the switch's default branch ignores it
        /// until InitAsync arms it again.
        /// </summary>
        public AutostartStage Stage { get; set; }


        public Action ClearCallback { get; set; }
        /// <summary>
        /// Used when playback seeks. It empties stored trends, lets the view clear its own plots
        /// through ClearCallback, and empties the phase buffer, so that no data from before the
        /// jump remains.
        /// </summary>
        public void ClearAll()
        {
            Storage.ClearAll();
            ClearCallback?.Invoke();
            Buffer.Clear();
        }

        /// <summary>
        /// HandleNewDataObtained hands SyncNewData to this delegate instead of calling it directly,
        /// so the owner decides the context in which view-model state changes. When it is null,
        /// SyncNewData never runs.
        /// </summary>
        public Action<Action<MonitorDataObtainedEventArgs, MonitorData>, MonitorDataObtainedEventArgs, MonitorData> SyncCallback { get; private set; }

        /// <summary>
        /// SyncNewData returns at once when this is null, so Values, Others, thresholds and
        /// autostart are only updated while a callback is set.
        /// </summary>
        public Action<MonitorDataObtainedEventArgs> NewDataCallback { get; private set; }



        /// <summary>
        /// An existing file is deserialized on a worker thread. Otherwise the in-memory Settings
        /// receive one device, one template and a trend list, and are written out so the next run
        /// takes the file path. Any exception, whether reading or writing, replaces Settings with
        /// an empty OnlineTestSettings. Callers then find no template, and SelectedTemplate ends up
        /// null.
        /// </summary>
        async Task LoadTestSettings()
        {
            try
            {
                if (File.Exists(SettingsPath))
                    Settings = await Task.Run(() => SettingsPath.FileDeserializeAs<OnlineTestSettings>());
                else
                {
                    // Keys listed here get HasTrend set by SetTestValueParameters. Values with
                    // keys not in the list are shown in the Others line instead of as trends.
                    Settings.AvailableTrends = new List<int>() { 0, 1, 3 };

                    Settings.Deices.Add(new OnlineTestDevice()
                    {

                        Connection = new ConnectionSettings()
                        {
                            ModbusAddress = 1,
                            BaudRate = 9600,
                            Com = "COM2",
                            Type = ConnectionSettings.ConnectionType.RS485
                        },
                        Key = "OMIXP99M3"

                    });



                    // The template is referred to by this Id through Settings.SelectedTemplate,
                    // which InitAsync uses to look it up.
                    var templateId = Guid.NewGuid();

                    // SyncNewData matches thresholds by VoltageRange.IsIn. Two entries share the
                    // same range with different states, so a voltage inside it matches both
                    // thresholds, and both appear in Message.
                    Settings.Templates.Add(new OnlineTestTemplate()
                    {
                        Id = templateId,
                        Name = Properties.Resources.OnlineTestNewTemplate,
                        Thresholds = new ObservableCollection<OnlineTestThreshold>()
                        {
                            new OnlineTestThreshold()
                            {
                                State = (int)OnlineTestState.MinorInspectProcessing,
                                VoltageRange = new OnlineTestRange(0 , 10),
                                Value = 10
                            },
                            new OnlineTestThreshold()
                            {
                                State = (int)OnlineTestState.MinorInspectProcessing,
                                VoltageRange = new OnlineTestRange(10, 1000),
                                Value = 10
                            },
                            new OnlineTestThreshold()
                            {
                                State = (int)OnlineTestState.FurtherInspectionRequired,
                                VoltageRange = new OnlineTestRange(10, 1000),
                                Value = 20
                            },

                        }

                    });

                    Settings.SelectedTemplate = templateId;

                    // Writes the defaults so that later runs load them from the file instead of
                    // rebuilding them.
                    Settings.FileSerializeAs(SettingsPath);
                }

            }
            catch
            {
                // Also reached if building or saving the defaults fails, in which case the
                // defaults just created are discarded.
                Settings = new OnlineTestSettings();

            }
        }








        public string SettingsPath { get; }


        OnlineTestTemplate _selectedTemplate;

        /// <summary>
        /// Unlike Message, this raises a change notification even when the same template is
        /// assigned again.
        /// </summary>
        public OnlineTestTemplate SelectedTemplate
        {
            get { return _selectedTemplate; }
            set
            {
                _selectedTemplate = value;
                OnPropertyChanged("SelectedTemplate");
            }
        }

        /// <summary>
        /// Assigned to the reader only when DeviceInfoManager.CanHandle accepts the device. A
        /// failed read returns null instead of throwing into the reader.
        /// </summary>
        object BatteryCallback(ModbusMaster master)
        {
            try
            {
                return DeviceInfoManager.GetBatteryInfo(CurrentConnecrion, master);
            }
            catch
            {
                return default;
            }
        }


        #endregion

        #region Public methods

        /// <summary>
        /// A connection may be the device itself or a folder on it. Any other value, including null
        /// in playback, yields a null Device.
        /// </summary>
        static PortableDevice GetDevice(IDeviceConnection connection)
        {
            switch (connection)
            {
                case PortableDevice device:
                    return device;

                case DeviceFolder folder:
                    return folder.ParentDevice;

                default:
                    return default;
            }
        }

        #endregion
        #region Public Properties

        public bool IsPlayback
        {
            get
            {
                return (CurrentMeasure != null && CurrentConnecrion == null);
            }
        }

        public bool IsOnline
        {
            get
            {
                return !IsPlayback;
            }
        }





        string _windowTitle = Properties.Resources.VLFWindow;
        public string WindowTitle
        {
            get
            {
                return _windowTitle;
            }

            set
            {
                _windowTitle = value;
                OnPropertyChanged("WindowTitle");
            }
        }



        /// <summary>
        /// Created only by live-mode InitAsync. StopReaderAsync always sets it back to null.
        /// </summary>
        public IMonitoringDataReader Reader { get; private set; }


        /// <summary>
        /// Created in live mode from Settings. Its ValueStorage becomes Storage, so recording and
        /// threshold checks use the environment's values.
        /// </summary>
        public OnlineTestEnviroment Enviroment { get; private set; }



        double _smin;
        /// <summary>
        /// Together with Smax, this holds the playback start and end as DateTime ticks stored in a
        /// double, ready for a slider. InitAsync sets both from the player's Min and Max.
        /// </summary>
        public double Smin
        {
            get { return _smin; }
            set
            {
                _smin = value;
                OnPropertyChanged(nameof(Smin));
            }
        }









        double _smax;
        public double Smax
        {
            get { return _smax; }
            set
            {
                _smax = value;
                OnPropertyChanged(nameof(Smax));
            }
        }

        /// <summary>
        /// Current playback position in ticks. It reads 0 in live mode or when no player is loaded.
        /// Setting it moves the player and calls ClearAll, because trends built before the jump no
        /// longer match the new time.
        /// </summary>
        public double SVal
        {
            get { return IsPlayback ? Player?.PdPlayer != null ? Player.PdPlayer.Time.Ticks : 0 : 0; }
            set
            {
                if (IsPlayback && Player?.PdPlayer != null)
                {
                    Player.PdPlayer.Time = new DateTime((long)value);
                    ClearAll();
                }
            }
        }

        /// <summary>
        /// Elapsed time since the playback start, rounded to whole seconds. For example, 75.6 s
        /// past Smin rounds to 76 and gives "00:01:16". It returns null in live mode.
        /// </summary>
        public string SText
        {
            get
            {
                if (!IsPlayback || Player?.PdPlayer == null)
                    return default;

                var ts = new DateTime((long)SVal) - new DateTime((long)Smin);
                ts = TimeSpan.FromSeconds(Math.Round(ts.TotalSeconds));
                return ts.ToString();
            }
        }


        /// <summary>
        /// SVal and SText have no backing field, so the view only refreshes them when this is
        /// called.
        /// </summary>
        public void UpdateSlider()
        {
            OnPropertyChanged(nameof(SVal));
            OnPropertyChanged(nameof(SText));
        }


        /// <summary>
        /// Maps value linearly from min..max onto minScale..maxScale and clamps the result. For
        /// example, 75 in 50..100 onto 0..200 gives 25/50*200 = 100, and 120 gives 280, which is
        /// clamped to 200. When min equals max the division yields NaN or infinity, and minScale is
        /// returned.
        /// </summary>
        public static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            var scaled = minScale + (value - min) / (max - min) * (maxScale - minScale);

            if (double.IsNaN(scaled) || double.IsInfinity(scaled))
                return minScale;

            if (scaled < minScale)
                return minScale;

            if (scaled > maxScale)
                return maxScale;

            return scaled;
        }




        /// <summary>
        /// A computed property, so InitAsync raises its change notification explicitly once the
        /// template is known.
        /// </summary>
        public bool HasTestStages
        {
            get
            {
                return IsOnline && (SelectedTemplate?.Thresholds.Count ?? 0) > 0;
            }
        }




        int _selectedTabIndex;

        public int SelectedTabIndex
        {
            get
            {
                return _selectedTabIndex;
            }

            set
            {
                if (_selectedTabIndex == value)
                    return;


                _selectedTabIndex = value;
                OnPropertyChanged("SelectedTabIndex");
            }
        }


        /// <summary>
        /// Order matters here. Buffers are reset first, then the mode-specific setup runs, and the
        /// tab and header are chosen last. With clearValues false, Values and Others from the
        /// previous run are kept. Exceptions propagate to the caller, but IsBusy is always reset.
        /// </summary>
        public async Task InitAsync(bool clearValues = true, Action prpdCleanupCallback = null)
        {
            try
            {
                IsBusy = true;
                Buffer.Clear();

                if (clearValues)
                {
                    Values.Clear();
                    Others = default;
                }

                ActiveThreshold = null;

                if (IsPlayback)
                {
                    SelectedTabIndex = 0;
                    Info = Properties.Resources.Loading;

                    // Throws before any player is created; the finally block still clears IsBusy.
                    if (!CurrentMeasure.HasOnlineTestInfo(out var onlineTestInfoPath))
                        throw new Exception("Can't find online test info!");

                    // The player is constructed on a worker thread and then loaded; Smin, Smax and
                    // Storage all depend on that load.
                    Player = await Task.Run(() => new OnlineTestPlayerComplex(CurrentMeasure.FileName, onlineTestInfoPath));
                    await Player.LoadAsync();

                    Smin = Player.PdPlayer.Min.Ticks;
                    Smax = Player.PdPlayer.Max.Ticks;

                    // In playback HandleNewDataObtained skips appending, so the trends come from
                    // the player's own storage.
                    Storage = Player.Storage;

                    // Uses the settings recorded with the measurement, so the template shown is
                    // the one that was active when it was recorded.
                    Settings = Player.Settings;
                    SelectedTemplate = Settings.Templates.FirstOrDefault(t => t.Id == Settings.SelectedTemplate);



                    // The duration is truncated to whole seconds for the title. For example, 125.9
                    // s becomes 125, shown as "00:02:05".
                    var span = TimeSpan.FromSeconds((int)(new TimeSpan(Player.PdPlayer.Max.Ticks - Player.PdPlayer.Min.Ticks).TotalSeconds));

                    WindowTitle = SelectedTemplate == null ? Properties.Resources.OnlineTestWindow : $"{Properties.Resources.OnlineTestWindow} ({SelectedTemplate.Name}, {span})";

                    // The same handler serves the live reader, and it branches on IsPlayback
                    // internally.
                    Player.PdPlayer.NewDataObtained += HandleNewDataObtained;
                    // On overflow the player's storage is cleared rather than allowed to grow.
                    Player.PdPlayer.Overflow += PdPlayer_Overflow;
                }
                else
                {
                    SelectedTabIndex = 0;

                    // Must run before anything reads Settings in this branch.
                    await LoadTestSettings();
                    Info = $"{Properties.Resources.Connecting.TrimEnd('.')} ({Device?.Name}: {CurrentConnecrion?.ValdConnection})";

                    SelectedTemplate = Settings.Templates.FirstOrDefault(t => t.Id == Settings.SelectedTemplate);
                    SelectedTemplate?.Reset();

                    if (SelectedTemplate == null)
                        WindowTitle = Properties.Resources.OnlineTestWindow;
                    else
                    {
                        WindowTitle = Properties.Resources.OnlineTestWindow + " (" + SelectedTemplate.Name + ")";
                        // The sorted order decides which matching threshold SyncNewData takes as
                        // the first one, which becomes ActiveThreshold.
                        SelectedTemplate.Thresholds.SortCollection();
                    }


                    // Stops any earlier reader and disposes the previous environment before new
                    // ones are created, so a repeated InitAsync does not leave two sources firing
                    // HandleNewDataObtained.
                    await StopAllConnections();
                    prpdCleanupCallback?.Invoke();

                    // Live mode requires CurrentConnecrion; its DeviceType selects the reader
                    // implementation.
                    Reader = MonitoringDataReaderPlugins.GetMonitorDataReader(CurrentConnecrion.DeviceType);

                    Reader.NewDataObtained += HandleNewDataObtained;
                    Reader.DeviceError += HandleDeviceError;
                    Reader.Started += HandleStarted;

                    if (Device != null && Privilix.Portable.Battery.DeviceInfoManager.CanHandle(Device))
                    {
                        Reader.BatteryCallback = BatteryCallback;
                    }

                    // The pattern filters out a null result, so ErrorRegister is only set for
                    // device types that have an error address.
                    if (Device != null && DeviceErrorManager.GetAddress(Device.Type) is ushort addr)
                    {
                        Reader.ErrorRegister = addr;
                    }

                    // The reader is started before the environment is created, so frames may
                    // arrive while Storage still holds the previous instance.
                    await StartReaderAsync();


                    // Replaces Storage with the environment's storage. From then on, frames,
                    // thresholds and recording all work on it.
                    Enviroment = new OnlineTestEnviroment(Settings);

                    Storage = Enviroment.ValueStorage;

                    if (Enviroment.Devices.FirstOrDefault() is IOnlineTestDataSource source)
                        Info = $"{Properties.Resources.Connecting.TrimEnd('.')} ({source.Title}: {source.Connection})";


                    // Setting Stage to Waiting here arms autostart for the new live session.
                    await Enviroment.StartAsync();
                    Stage = AutostartStage.Waiting;
                }



                OnPropertyChanged(nameof(HasTestStages));

                // Opens the test-stage tab straight away when the live template has thresholds.
                if (SelectedTemplate != null && IsOnline && SelectedTemplate.Thresholds.Count > 0)
                    SelectedTabIndex = 1;


                // The channel is stored zero-based and shown one-based, so SelectedPdChannel 0
                // displays as channel 1.
                Header = $"{Properties.Resources.Channel} {Settings.SelectedPdChannel + 1}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Keeps storage bounded when the playback buffer overflows by clearing it.
        /// </summary>
        private void PdPlayer_Overflow(object sender, EventArgs e)
        {
            Storage.ClearAll();
        }

        /// <summary>
        /// Stops the reader first, then disposes the environment on a worker thread. Enviroment
        /// itself stays assigned.
        /// </summary>
        public async Task StopAllConnections()
        {
            await StopReaderAsync();

            await Task.Run(() =>
            {
                Enviroment?.Dispose();
            });
        }


        /// <summary>
        /// Unsubscribes all handlers and clears Callback before disposing, so no further frames or
        /// errors reach this view model. Errors are swallowed, and Reader is always left null.
        /// </summary>
        public async Task StopReaderAsync()
        {
            try
            {
                if (Reader != null)
                {
                    Reader.NewDataObtained -= HandleNewDataObtained;
                    Reader.DeviceError -= HandleDeviceError;
                    Reader.Started -= HandleStarted;
                    Reader.Callback = default;

                    await Task.Run(Reader.Dispose);
                }
            }
            catch { }
            finally
            {
                Reader = default;
            }
        }

        /// <summary>
        /// The reader gets the GetMaster factory and the slave address from the connection
        /// settings. Reader must already be assigned, and Start runs on a worker thread.
        /// </summary>
        async Task StartReaderAsync()
        {
            var settings = CurrentConnecrion.ValdConnection;
            Reader.Callback = GetMaster;
            Reader.SlaveAddress = settings.ModbusAddress;
            await Task.Run(Reader.Start);
        }

        private void HandleDeviceError(object sender, ReaderErrorEventArgs e)
        {
        }

        private void HandleStarted(object sender, EventArgs e)
        {
        }









        /// <summary>
        /// In playback this is the loaded measurement. In live mode it is non-null only while a
        /// recording is in progress.
        /// </summary>
        public OnlineTestPlayerComplex Player { get; set; }



        public bool IsRecording
        {
            get
            {
                return !IsPlayback && Player != null;
            }
        }

        /// <summary>
        /// True while playback is paused, meaning a play action is available. PanPause is its
        /// inverse.
        /// </summary>
        public bool CanPlay
        {
            get
            {
                return IsPlayback && Player?.PdPlayer != null && Player.PdPlayer.IsPaused;
            }
        }

        public bool PanPause
        {
            get
            {
                return !CanPlay;
            }
        }

        /// <summary>
        /// After flipping the pause flag, both computed button states are raised manually.
        /// </summary>
        public void TogglePausePlay()
        {
            if (IsPlayback && Player?.PdPlayer != null)
            {
                Player.PdPlayer.IsPaused = !Player.PdPlayer.IsPaused;

                OnPropertyChanged(nameof(CanPlay));
                OnPropertyChanged(nameof(PanPause));
            }
        }


        /// <summary>
        /// The first call creates a recorder that shares the live Storage and writes into a temp
        /// folder. The next call saves it to the device's recording folder and registers the new
        /// measurement. Player is cleared even when saving throws, so the call after that starts a
        /// fresh recording. IsRecording is raised on every exit, including the early returns in
        /// playback or when Storage is null.
        /// </summary>
        public async Task ToggleRecording()
        {
            try
            {
                IsBusy = true;

                if (IsPlayback)
                    return;

                if (Storage == null)
                    return;

                if (Player == null)
                {
                    var temp = Path.Combine(Path.GetTempPath(), "online-pd-test");

                    if (!Directory.Exists(temp))
                        Directory.CreateDirectory(temp);

                    Player = await Task.Run(() => new OnlineTestPlayerComplex(Settings, Storage, temp));
                }
                else
                    try
                    {
                        // GetRecFolder also assigns RecFolder, which the following lines rely on,
                        // so it has to run first.
                        await Player.SaveToAsync(GetRecFolder());
                        var m = new MeasureInfo(RecFolder, Player.CreationTime, true);
                        m.HeaderParameters = m.LoadHeaderParameters();

                        RecFolder.Measures.Add(m);
                        // Resets the folder's child list so it includes the measurement just
                        // added.
                        RecFolder.AllChildren.Reset();

                        SavedDatasets.Add(m);
                    }
                    finally
                    {
                        Player = null;
                    }
            }
            finally
            {
                IsBusy = false;
                OnPropertyChanged(nameof(IsRecording));
            }
        }























        public ObservableCollection<MeasureInfo> SavedDatasets { get; } = new ObservableCollection<MeasureInfo>();

        /// <summary>
        /// HandleNewDataObtained appends to this on every frame, and InitAsync and ClearAll empty
        /// it.
        /// </summary>
        public PRPSBufferOnline Buffer { get; private set; } = new PRPSBufferOnline(200, 256);

        /// <summary>
        /// Increments once per frame passed to Buffer and is not reset in this class.
        /// </summary>
        int FrameId;














        /// <summary>
        /// SyncNewData adds an entry for each storage key not yet shown. InitAsync clears it only
        /// when clearValues is true.
        /// </summary>
        public ObservableCollection<OnlineTestValue> Values { get; } = new ObservableCollection<OnlineTestValue>();




        public OnlineTestSettings Settings { get; set; } = new OnlineTestSettings();
        /// <summary>
        /// Starts empty and is replaced by the environment's storage in live mode or the player's
        /// storage in playback.
        /// </summary>
        public OnlineTestValueStorage Storage { get; private set; } = new OnlineTestValueStorage();
        /// <summary>
        /// Restarted when autostart begins recording. Autostop is only allowed once more than 5000
        /// ms have passed.
        /// </summary>
        public Stopwatch AutostartWatch { get; } = new Stopwatch();
        internal OnlineTestStateConverter StateConverter { get; } = new OnlineTestStateConverter();
        /// <summary>
        /// This async void handler swallows every exception, so a faulty frame is dropped silently.
        /// It uses the first enabled entry on the selected channel. In live mode a ready frame is
        /// appended to the trends, and every frame, live or playback, feeds the phase buffer and is
        /// then handed to SyncCallback.
        /// </summary>
        async void HandleNewDataObtained(object sender, MonitorDataObtainedEventArgs e)
        {
            try
            {
                if (e.Descriptor == null)
                    return;

                if (!e.Descriptor.Data.Any(d => d.IsEnabled))
                    return;

                var data = e.Descriptor.Data.FirstOrDefault(d => (int)d.Channel == Settings.SelectedPdChannel && d.IsEnabled);

                if (data == null)
                    return;

                // UHF data keeps factor 1. Other data is scaled by Sens*1000; for example, Sens
                // 0.002 gives factor 2, so an amplitude of 40 becomes 80.
                double factor = 1;
                if (!data.IsUHF)
                {
                    factor = data.Sens * 1000;
                }

                if (!IsPlayback)
                {
                    if (data.IsReady)
                    {
                        double q02 = 0;

                        // With peak amplitude, the largest pulse amplitude is used. A frame
                        // without pulses keeps 0.
                        if (SelectedTemplate?.UsePeakAmp ?? false)
                        {
                            if (data.Pulses.Count > 0)
                            {
                                q02 = data.Pulses.Max(p => p.ActualAmplitude) * factor;
                            }
                        }
                        else
                        {
                            q02 = data.Q02() * factor;
                        }


                        var pcount = data.Pulses.Count;

                        // Only the result of this first append decides whether older entries are
                        // cleared.
                        var appended = Storage.Append(q02, e.Descriptor.Time, 0);
                        Storage.Append(pcount, e.Descriptor.Time, 1);

                        Storage.Append(data.PDI, e.Descriptor.Time, 2);

                        // Out-of-range readings are skipped. Temperature must lie strictly between
                        // -70 and 180, and humidity in (0, 100], so a humidity of 0 is not stored.
                        if (data.Parent.Temperature > -70 && data.Parent.Temperature < 180)
                            Storage?.Append(data.Parent.Temperature, e.Descriptor.Time, (int)OnlineTestParameter.Temperature);

                        if (data.Parent.Humidity > 0 && data.Parent.Humidity <= 100)
                            Storage?.Append(data.Parent.Humidity, e.Descriptor.Time, (int)OnlineTestParameter.Humidity);



                        if (appended)
                            Storage.ClearOlder(e.Descriptor.Time);

                        // Trims stored trends to the configured span in seconds.
                        Storage.Cleanup(Settings.TrendSpanSec);





                        // The recorder stores the raw frame only after Storage has been updated.
                        if (Player != null)
                            await Player.AppendAsync(e);






                        // Winding temperature is read only through the default reader: one
                        // register at the configured address. A null result is skipped.
                        if (Reader is DefaultMonitoringDataReader reader)
                        {
                            var wresult = reader.ReadRange(Settings.WindingTemperatureAddress, 1);
                            if (wresult != null)
                                Storage.Append(wresult[0], e.Descriptor.Time, (int)OnlineTestParameter.WindingTemperature);
                        }

                    }
                }

                // The divider is at least 1. For example, Freq 50 with Divider 2 gives 25 as the
                // first argument, and Divider 0 leaves it at 50.
                var freq = (float)data.Parent.Freq;
                var fdivider = Math.Max((float)e.Descriptor.Divider, 1);
                Buffer.Append(freq / fdivider, freq, FrameId++, data.Pulses, p => (float)(p.ActualAmplitude * factor), p => (float)e.Descriptor.GetPhase(p.Phase, data), p => p.SinCount, !data.IsUHF && data.MeasurementType == MeasurementType.topLevel);








                SyncCallback?.Invoke(SyncNewData, e, data);
            }
            catch { }
        }


        /// <summary>
        /// Holds the first matching threshold in sorted order. Message is rebuilt only when this
        /// changes.
        /// </summary>
        public OnlineTestThreshold ActiveThreshold { get; private set; }

        string _info = Properties.Resources.Connecting;

        /// <summary>
        /// Also an async void that swallows all exceptions. It adds newly seen storage values to
        /// Values, evaluates the template, rebuilds Others and notifies the owner. In live mode
        /// with thresholds, it then updates the stage, Message and autostart from the current
        /// voltage and Q02.
        /// </summary>
        async void SyncNewData(MonitorDataObtainedEventArgs e, MonitorData data)
        {
            try
            {
                if (NewDataCallback == null)
                    return;

                // Each key is formatted and added once; later frames only update the stored value.
                foreach (var item in Storage.Values.Values)
                {
                    if (!Values.Any(v => v.Key == item.Key))
                    {
                        SetTestValueParameters(item, Settings.AvailableTrends, SelectedTemplate?.UsePeakAmp);
                        Values.Add(item);
                    }
                }

                if (SelectedTemplate != null)
                    Storage.ProcessThresholds(SelectedTemplate);

                // Values without a trend are joined into one line of the form "Title value Units",
                // with " • " between entries; an empty set gives null.
                var others = Values.Where(v => !v.HasTrend).ToList();

                if (others.Count == 0)
                    Others = null;
                else
                    Others = string.Join(" • ", others.Select(o => $"{o.Title} {string.Format(o.StringFormat, o.Value)} {o.Units}"));

                NewDataCallback?.Invoke(e);

                if (IsOnline && SelectedTemplate != null && SelectedTemplate.Thresholds.Count > 0)
                {

                    // Nothing below runs unless both a current voltage and a current Q02 value are
                    // available.
                    if (Storage.GetCurrentValue((int)OnlineTestParameter.Voltage, out var voltage, 2) && Storage.GetCurrentValue((int)OnlineTestParameter.Q02, out var pdiq02, 2))
                    {

                        // A true result means a new stage began. The tab switches to the stages
                        // and NewStageStarted is raised.
                        if (SelectedTemplate.UpdateStatus(voltage, pdiq02))
                        {
                            SelectedTabIndex = 1;
                            OnNewStageStarted();
                        }


                        var thesholds = SelectedTemplate.Thresholds.Where(t => t.VoltageRange.IsIn(voltage)).ToList();

                        if (thesholds.Count > 0)
                        {
                            // Comparing against the previous threshold avoids rebuilding Message
                            // on every frame while the voltage stays in the same range.
                            if (ActiveThreshold != thesholds[0])
                            {
                                ActiveThreshold = thesholds[0];

                                var minV = thesholds.Min(t => t.MinVoltage);
                                var maxV = thesholds.Min(t => t.MaxVoltage);

                                string message = $"{Properties.Resources.OnlineTestVoltageIsInRange} ({Math.Round(minV, 1)} {Properties.Resources.Kv} - {Math.Round(maxV, 1)} {Properties.Resources.Kv}). {Properties.Resources.OnlineTestThresholds}:{Environment.NewLine}";

                                // Groups are listed in ascending state order, with each distinct
                                // value once per state and formatted to one decimal; for example,
                                // 10 shows as "10.0".
                                foreach (var group in thesholds.GroupBy(t => t.State).OrderBy(t => t.Key))
                                {
                                    var state = StateConverter.Convert(group.Key, null, OnlineTestStateConverter.StatusConverterType.Description, null)?.ToString();
                                    foreach (var v in group.Select(g => g.Value).Distinct())
                                    {
                                        message += $"{state}: {v:0.0} {Resources.PC}";
                                    }
                                }

                                Message = message.Trim('\n').Trim('\r');
                            }
                        }
                        else
                        {
                            // Clears both when the voltage lies outside every threshold range.
                            Message = null;
                            ActiveThreshold = null;
                        }



                        // In Waiting, recording starts once the voltage rises above the start
                        // threshold. In Started, it stops once the voltage falls below the stop
                        // threshold, provided more than 5 s have passed since the start. Stage is
                        // changed before awaiting ToggleRecording, so a frame arriving during the
                        // await cannot trigger the same transition again.
                        if (SelectedTemplate.Autostart)
                        {
                            switch (Stage)
                            {
                                case AutostartStage.Waiting:
                                    if (Player == null && voltage > SelectedTemplate.AurostartThreshold)
                                    {
                                        Stage = AutostartStage.Started;
                                        await ToggleRecording();
                                        AutostartWatch.Restart();
                                    }
                                    break;
                                case AutostartStage.Started:
                                    if (Player != null && voltage < SelectedTemplate.AutostopThreshold && AutostartWatch.ElapsedMilliseconds > 5000)
                                    {
                                        Stage = AutostartStage.Stopped;
                                        await ToggleRecording();
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                    }






                }
            }
            catch { }
        }

        public event EventHandler NewStageStarted;

        protected virtual void OnNewStageStarted()
        {
            NewStageStarted?.Invoke(this, new EventArgs());
        }

        string _others;
        /// <summary>
        /// HasOthers is updated together with the text so the view can hide the line when it is
        /// empty.
        /// </summary>
        public string Others
        {
            get
            {
                return _others;
            }

            set
            {
                if (_others == value)
                    return;

                _others = value;
                OnPropertyChanged(nameof(Others));

                HasOthers = !string.IsNullOrEmpty(Others);
            }
        }

        bool _hasOthers;
        public bool HasOthers
        {
            get
            {
                return _hasOthers;
            }

            set
            {
                if (_hasOthers == value)
                    return;

                _hasOthers = value;
                OnPropertyChanged(nameof(HasOthers));
            }
        }





        /// <summary>
        /// HasTrend is only assigned when a non-empty trend list is given; passing null, as the
        /// export does, leaves it as it was. Keys not listed in the switch keep their existing
        /// format, units and title.
        /// </summary>
        public static void SetTestValueParameters(OnlineTestValue value, List<int> availableTrends, bool? peakAmp)
        {
            if (availableTrends != null && availableTrends.Count > 0)
                value.HasTrend = availableTrends.Contains(value.Key);

            switch ((OnlineTestParameter)value.Key)
            {
                case OnlineTestParameter.Voltage:
                    value.StringFormat = "{0:0.00}";
                    value.Units = Properties.Resources.Kv;
                    value.Title = Properties.Resources.Voltage;
                    break;
                case OnlineTestParameter.Pdi:
                    value.StringFormat = "{0:0.00}";
                    value.Units = Resources.MWT;
                    value.Title = Properties.Resources.OnlineTestPDI;
                    break;
                case OnlineTestParameter.Current:
                    value.StringFormat = "{0:0.000}";
                    value.Units = Resources.Ampers;
                    value.Title = Properties.Resources.Current;
                    break;
                case OnlineTestParameter.Frequency:
                    value.StringFormat = "{0:0.00}";
                    value.Units = Resources.Hz;
                    value.Title = Properties.Resources.OnlineTestFrequency;
                    value.Min = 49.7;
                    value.Max = 50.3;
                    break;
                case OnlineTestParameter.Q02:
                    value.StringFormat = "{0:0}";
                    value.Units = Resources.PC;

                    // A null peakAmp is treated as false and gives the Q02 title.
                    if (peakAmp ?? false)
                        value.Title = Properties.Resources.OnlineTestPeakAmp;
                    else
                        value.Title = Resources.AmplitudeQ02;

                    break;
                case OnlineTestParameter.Temperature:
                    value.StringFormat = "{0:0}";
                    value.Units = "°C";
                    value.Title = Resources.Temperature;
                    break;
                case OnlineTestParameter.WindingTemperature:
                    value.StringFormat = "{0:0}";
                    value.Units = "°C";
                    value.Title = Properties.Resources.WindingTemperature;
                    break;
                case OnlineTestParameter.Humidity:
                    value.StringFormat = "{0:0}";
                    value.Units = "%";
                    value.Title = Resources.Humidity;
                    break;
                case OnlineTestParameter.PulseCount:
                    value.StringFormat = "{0:0}";
                    value.Units = Properties.Resources.OnlineTestPulesPerSec;
                    value.Title = Resources.PulseCount;
                    break;
                default:
                    break;
            }

        }


        #region Private methods


        /// <summary>
        /// The reader calls this factory to obtain its Modbus master from the connection settings.
        /// </summary>
        ModbusMaster GetMaster()
        {
            return CurrentConnecrion.ValdConnection.CreateModbusMasterDelay(1000);
        }

        #endregion
        #region Public methods



        public MeasureInfo CurrentMeasure { get; }


        public IDeviceConnection CurrentConnecrion { get; }
        public PortableDevice Device { get; }










        /// <summary>
        /// Status text shown while connecting. InitAsync fills in the device name and connection.
        /// </summary>
        public string Info
        {
            get
            {
                return _info;
            }
            set
            {
                _info = value;
                OnPropertyChanged(nameof(Info));
            }
        }









        string _header;

        /// <summary>
        /// Shows the selected channel, which InitAsync sets from Settings.
        /// </summary>
        public string Header
        {
            get
            {
                return _header;
            }
            set
            {
                _header = value;
                OnPropertyChanged("Header");
            }
        }





        public DeviceFolder RecFolder { get; private set; }

        /// <summary>
        /// If the connection is a folder, it is used directly. If it is a device, a child folder
        /// whose name matches the recording resource, ignoring case, is reused, and otherwise one
        /// is created. Any other connection returns null and leaves RecFolder null.
        /// </summary>
        public string GetRecFolder()
        {
            var recFolderName = Properties.Resources.Recording;
            RecFolder = CurrentConnecrion as DeviceFolder;
            if (RecFolder != null) return RecFolder.GetFullPath();

            var device = CurrentConnecrion as PortableDevice;

            if (device == null)
                return null;

            RecFolder = device.Children.FirstOrDefault(c => c.Name.ToLowerInvariant() == recFolderName.ToLowerInvariant());
            if (RecFolder != null) return RecFolder.GetFullPath();

            RecFolder = new DeviceFolder(device) { Name = recFolderName };
            device.Children.Add(RecFolder);
            RecFolder.CreateSelf();
            return RecFolder.GetFullPath();
        }











        /// <summary>
        /// Loads the measurement into a separate player, so the window's own state is untouched.
        /// Columns are Time plus each value that has trend data, in key order. Rows follow the Q02
        /// timestamps, and a row is kept only when every trend has a value at that exact time. For
        /// example, with three trends, a time missing humidity yields 3 of 4 cells and is dropped.
        /// Throws if the measurement has no Q02 values.
        /// </summary>
        public async Task ExportXlsxAsync(string fileName, MeasureInfo measure)
        {
            try
            {
                IsBusy = true;

                if (!measure.HasOnlineTestInfo(out var onlineTestInfoPath))
                    throw new Exception("Can't find online test info!");

                using (var player = await Task.Run(() => new OnlineTestPlayerComplex(measure.FileName, onlineTestInfoPath)))
                {
                    await player.LoadAsync();
                    await player.FillStorageAsync();

                    foreach (var v in player.Storage.Values.Values)
                    {
                        // The Q02 title follows the template currently selected in this window,
                        // not the one stored in the measurement.
                        OnlineTestWindowViewModel.SetTestValueParameters(v, null, SelectedTemplate?.UsePeakAmp);
                    }



                    var dataTable = new DataTable();
                    dataTable.Columns.Add(Properties.Resources.Time, typeof(DateTime));

                    foreach (var v in player.Storage.Values.Values.OrderBy(v => v.Key))
                    {
                        if (v.Trend.Count > 0)
                        {
                            dataTable.Columns.Add($"{v.Title}, {v.Units}", typeof(double));
                        }
                    }


                    if (!player.Storage.Values.TryGetValue((int)OnlineTestParameter.Q02, out var q02v))
                        throw new Exception("Can't find Q02!");

                    foreach (var t in q02v.Trend.Keys.OrderBy(k => k))
                    {
                        var values = new List<object>() { t };

                        foreach (var v in player.Storage.Values.Values.OrderBy(v => v.Key))
                        {
                            if (v.Trend.Count > 0 && v.Trend.TryGetValue(t, out var tv))
                            {
                                values.Add(tv);
                            }
                        }

                        if (values.Count == dataTable.Columns.Count)
                            dataTable.Rows.Add(values.ToArray());
                    }




                    await Task.Run(() => ExportXlsx(fileName, dataTable));

                }
            }
            finally
            {
                IsBusy = false;
            }
        }






        /// <summary>
        /// Uses ClosedXML to write the table as a single worksheet named "data".
        /// </summary>
        public static void ExportXlsx(string fileName, DataTable table)
        {
            using (var workbook = new ClosedXML.Excel.XLWorkbook())
            {
                workbook.AddWorksheet(table, "data");
                workbook.SaveAs(fileName);
            }
        }







        /// <summary>
        /// Report creation is delegated entirely to OnlineTestReport, and IsBusy covers the whole
        /// call.
        /// </summary>
        public async Task ReportAsync(MeasureInfo measure, string template, string fileName)
        {
            try
            {
                IsBusy = true;

                var report = new OnlineTestReport();
                await report.ReportAsync(measure, template, fileName);
            }
            finally
            {
                IsBusy = false;
            }
        }



        #endregion

        /// <summary>
        /// The callbacks are cleared first so that frames arriving during disposal no longer reach
        /// the owner. Exceptions are swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                SyncCallback = null;
                NewDataCallback = null;

                Enviroment?.Dispose();
                Reader?.Dispose();
                Player?.Dispose();
            }
            catch { }
        }



        #endregion

    }
}
