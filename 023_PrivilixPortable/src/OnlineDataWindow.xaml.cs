/*
 * Window that either streams live monitoring data from a device connection or plays back a saved
 * measure file, passing each received frame to the runtimeChannel control for drawing. In live
 * mode a monitoring reader chosen by device type produces the frames; in playback a RuntimePlayer
 * opened on the measure file produces them, and a slider with a one-second timer shows and seeks
 * its position. Both sources raise the same handler, which picks the displayed channels, animates
 * on the UI thread, appends frames to a recording player while recording is on, and forwards
 * battery info. Starting the reader and the stop and close-time disposal run on worker threads
 * under a shared lock, while runtimeChannel actions such as play, pause, gain, channel choice and
 * record toggling arrive through event handlers. Closing offers to keep the recording, stores size
 * and settings, and disposes the reader and the control.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Shell;
using System.Windows.Threading;
using JalvaRel.Data.IXVANOR;
using JalvaRel.IO;
using JalvaRel.IO.Core;
using JalvaRel.IO.F73;
using JalvaRel.Location;
using JalvaRel.PdExpert;
using JalvaRel.Server.Diagnostic.Charts;
using JalvaRel.Server.Diagnostic.Tools;
using Privilix.Portable.Battery;
using Privilix.Portable.DataModel;
using Privilix.Portable.Properties;
using Modbus.Device;
using netExtensionLib.Collections;
using netExtensionLib.Xml;
using Bs = JalvaRel.Server.Diagnostic.Tools.Properties.Settings;
using Os = Privilix.Portable.Properties.Settings;
using Ps = Privilix.Portable.Properties.Resources;
using Rs = JalvaRel.Server.Diagnostic.Tools.Properties.Resources;

namespace Privilix.Portable
{
    /// <summary>
    /// Interaction logic for OnlineDataWindow.xaml
    /// </summary>
    public partial class OnlineDataWindow : Window
    {
        #region Fields

        /// <summary>
        /// Serializes StartAsync, StopAsync and DisposeAsync, so a reader start on a worker thread
        /// cannot overlap a stop or the close-time dispose.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Guards the lazy creation of the recording player in ProcessRec, so frames arriving
        /// together create only one player.
        /// </summary>
        private readonly object _recLock = new object();
        /// <summary>
        /// Primary channel to draw; when null, the first frame with an enabled channel picks the
        /// lowest enabled channel number.
        /// </summary>
        private int? _selected;
        /// <summary>
        /// Secondary channel chosen with Ctrl or the additional flag; null when only the primary
        /// channel is shown.
        /// </summary>
        private int? _additional;

        /// <summary>
        /// Live data reader; null when the window was built without a connection.
        /// </summary>
        private readonly IMonitoringDataReader _loop;
        private readonly IDeviceConnection _connection;
        private readonly string _recFolderName = Ps.Recording;
        /// <summary>
        /// In playback this is the reader of the measure file; in live mode it is the recorder
        /// created by ProcessRec once recording starts, and SaveRec sets it back to null.
        /// </summary>
        private RuntimePlayer _player;
        private bool _isPlayback;
        private MeasureInfo _measure;
        private DispatcherTimer _sliderTimer;
        private bool _isPaused;
        private DeviceFolder _recFolder;
        /// <summary>
        /// False while code itself sets slider.Value, so slider_ValueChanged does not send a seek
        /// back to the player.
        /// </summary>
        private bool _canMoveSlider;
        /// <summary>
        /// Local clock minus device clock, set in StartAsync and used by GetDeviceStartTime to
        /// stamp recordings with device time.
        /// </summary>
        private TimeSpan _deviceStartTimeOffset = TimeSpan.FromSeconds(0);
        /// <summary>
        /// Last playback frame, replayed by runtimeChannel_ChannelNeeded so a paused playback
        /// redraws after the channel selection changes.
        /// </summary>
        private MonitorDataObtainedEventArgs _lastRecievedData;
        /// <summary>
        /// Set when an overflow paused playback, so the next Reading action clears the display
        /// before resuming.
        /// </summary>
        private bool _autoStopped;
        /// <summary>
        /// Number of player overflows so far; the first one only clears the display, later ones may
        /// pause playback.
        /// </summary>
        private int overflowCount;
        #endregion Fields

        #region Constructors

        public OnlineDataWindow(IDeviceConnection connection, int? channel, MeasureInfo measure = null)
        {
            // Reset here so that CheckRfm on close only reloads the folder when data was saved
            // while this window was open.
            JalvaRel.Location.LocationShematicDatabase.DataWasSaved = false;
            _measure = measure;
            _isPlayback = measure != null;

            InitializeComponent();

            // Uses the stored size, unless it equals the 800 by 600 defaults, in which case
            // SetWindowSize sizes the window from the screen.
            SetWindowSize(Bs.Default.OnlineDataW, Bs.Default.OnlineDataH, 800);

            if (channel.HasValue)
            {
                _selected = channel.Value;
            }

            _connection = connection;

            GetChannelNams(connection, measure);
            // The reader type is picked from the connection's device type; without a connection
            // there is no reader.
            _loop = connection == null ? null : MonitoringDataReaderPlugins.GetMonitorDataReader(connection.DeviceType);

            if (_isPlayback)
            {
                // Cropping is offered only in playback, and gain cannot be changed there because
                // the data comes from a file.
                runtimeChannel.CropNeeded += new EventHandler(RuntimeChannel_CropNeeded);
                runtimeChannel.CanCrop = true;
                runtimeChannel.CanAdjustGain = false;

                _player = new RuntimePlayer(measure.FileName, true);

                if (measure.Parent != null)
                {
                    // CUSTOMPHASESHIFT holds entries keyed by measure time in ticks; only the
                    // entry whose key equals this measure's Time.Ticks is applied to the player.
                    var customPhaseShift = measure.Parent.GetXmlAttributeAs<DoubleCollection>("CUSTOMPHASESHIFT");

                    if (customPhaseShift != null)
                    {
                        var item = customPhaseShift.Items.FirstOrDefault(i => i.Key == measure.Time.Ticks);

                        if (item != null)
                        {
                            _player.CustomPhaseShift = item.Value;
                        }
                    }
                }

                _player.Overflow += new EventHandler(_player_Overflow);
                // The player raises the same handler as the live reader, so drawing, channel
                // selection and battery handling are shared by both modes.
                _player.NewDataObtained += new MonitorDataObtainedEventHandler(_loop_NewDataObtained);

                // The slider works in DateTime ticks between the first and last time of the file,
                // starting at the beginning.
                slider.Minimum = _player.Min.Ticks;
                slider.Maximum = _player.Max.Ticks;
                slider.Value = _player.Min.Ticks;
                sliderText.Text = DateTime.MinValue.ToString();
                sliderGrid.Visibility = System.Windows.Visibility.Visible;

                runtimeChannel.IsPlayback = _isPlayback;

                // Duration shown in the title; spans of a day or more get a day field, so 1 day 2
                // h 3 min 4 s shows as 01.02:03:04 and 45 minutes as 00:45:00.
                var span = _player.Max - _player.Min;

                // Measures without a parent folder show only their time; otherwise the folder's
                // full name is placed before it.
                if (_measure.Parent == null)
                {
                    Title = string.Format("{0}: ({1}). {2}: {3}", Ps.Playback, _measure.Time.ToString(), Ps.Duration,
                                          span.TotalDays >= 1 ? span.ToString("dd\\.hh\\:mm\\:ss") : span.ToString("hh\\:mm\\:ss"));
                }
                else
                {
                    Title = string.Format("{0}: ({1}\\{2}). {3}: {4}", Ps.Playback, _measure.Parent.GetFullName(), _measure.Time.ToString(),
                                      Ps.Duration, span.TotalDays >= 1 ? span.ToString("dd\\.hh\\:mm\\:ss") : span.ToString("hh\\:mm\\:ss"));
                }

                taskbar.ProgressState = TaskbarItemProgressState.Normal;

                // Once a second the timer moves the slider to the player's current time; see
                // _sliderTimer_Tick.
                _sliderTimer = new DispatcherTimer();
                _sliderTimer.Interval = TimeSpan.FromSeconds(1);
                _sliderTimer.Tick += new EventHandler(_sliderTimer_Tick);
                _sliderTimer.Start();
            }
            else
            {
                // Single-measurement and device-settings buttons exist only in live mode, since
                // both talk to the device.
                var singleButton = AddExtraButton("single_o.png");
                singleButton.ToolTip = Ps.SingleMeasurement;
                singleButton.Click += Single_Click;
                // The button effect follows runtimeChannel's InvertEffect, so it changes together
                // with the control's own buttons.
                singleButton.SetBinding(EffectProperty, new Binding("InvertEffect") { Source = runtimeChannel });
                runtimeChannel.ExtraButtonPanel.Children.Add(singleButton);

                var configButton = AddExtraButton("config_o.png");
                configButton.ToolTip = Ps.DeviceSettings;
                configButton.Click += Config_Click;
                configButton.SetBinding(EffectProperty, new Binding("InvertEffect") { Source = runtimeChannel });
                runtimeChannel.ExtraButtonPanel.Children.Add(configButton);

                var device = GetDevice(_connection);

                string folderName = null;

                // A folder connection names the window after the folder and sets the schematic
                // database root to the folder path; a device connection uses the device name.
                if (connection is DeviceFolder)
                {
                    var folder = connection as DeviceFolder;
                    folderName = folder.GetFullName();

                    LocationShematicDatabase.Root = folder.GetFullPath();
                }
                else if (device != null)
                {
                    folderName = device.Name;
                }

                // GetRecFolder also sets _recFolder, which LoadPdExpertSettings and SaveRec rely
                // on later.
                LocationShematicDatabase.SavePath = GetRecFolder();

                Title = string.Format("{0} ({1})", Ps.OnlinePdDataWindow, folderName);
                // Reader events arrive on the reader's thread, which is why the handlers marshal
                // UI work through the Dispatcher.
                _loop.NewDataObtained += new MonitorDataObtainedEventHandler(_loop_NewDataObtained);

                _loop.DeviceError += new ReaderErrorEventHandler(_loop_DeviceError);
                _loop.Started += new EventHandler(_loop_Started);

                // A battery callback and control are set up only for devices DeviceInfoManager can
                // handle; ProcessBatteryInfo does nothing while no BatteryControl exists.
                if (device != null && DeviceInfoManager.CanHandle(device))
                {
                    _loop.BatteryCallback = new Func<ModbusMaster, object>(BatteryCallback);

                    runtimeChannel.BatteryControl = new BatteryControl()
                    {
                        Info = device.ComplexInfo,
                    };
                }

                if (device != null)
                {
                    // When the device type has a known error register address, the reader is told
                    // to read it, which leads to DeviceError events.
                    var address = DeviceErrorManager.GetAddress(device.Type);

                    if (address.HasValue)
                    {
                        _loop.ErrorRegister = address.Value;
                    }
                }
            }

            // Expert settings are read from disk on a worker thread; _recFolder has already been
            // set above, so its equipment type can be used.
            Task.Factory.StartNew(() =>
            {
                LoadPdExpertSettings();
            });
        }

        /// <summary>
        /// Crops CropNext seconds from the current playback position into a file, moves it into the
        /// measure's parent folder as "&lt;ticks&gt;.msrt" named after the current time, and
        /// registers a MeasureInfo with that same time. Any failure, including the move, is shown
        /// in a message box.
        /// </summary>
        private async void RuntimeChannel_CropNeeded(object sender, EventArgs e)
        {
            try
            {
                var file = await _player.CeopAsync(TimeSpan.FromSeconds(runtimeChannel.CropNext));

                var parentFolder = _measure.Parent;
                var time = DateTime.Now;
                var newFileName = Path.Combine(parentFolder.GetFullPath(), string.Format("{0}.msrt", time.Ticks));

                await Task.Run(() => System.IO.File.Move(file, newFileName));

                // The list is sorted again after adding, so the new measure takes its place by
                // time.
                parentFolder.Measures.Add(new MeasureInfo(parentFolder, time, true));
                parentFolder.Measures.SortCollection();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Clearing IsFiltered to null when the reader starts; the frame handler later copies
        /// runtimeChannel.IsFiltered back into the reader after every frame.
        /// </summary>
        private void _loop_Started(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                runtimeChannel.IsFiltered = null;
            });
        }

        /// <summary>
        /// Polls the device with "VER ?;" until it gives a non-empty reply, an exception occurs, or
        /// the span has passed, creating a fresh Modbus master for each try. Used after the reader
        /// is disposed so the device is answering again before a dialog talks to it.
        /// </summary>
        private void Wait(TimeSpan span)
        {
            var sw = new Stopwatch();
            sw.Start();

            while (sw.Elapsed < span)
            {
                try
                {
                    using (var master = _connection.ValdConnection.CreateModbusMaster())
                    {
                        if (!string.IsNullOrEmpty(SettingsManager.F71(_connection, master, "VER ?;")))
                        {
                            break;
                        }
                    }
                }
                catch
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Stops live reading, waits up to ten seconds for the device, and shows the settings
        /// dialog modally on the UI thread. Reading is started again in the finally blocks whether
        /// or not the dialog failed.
        /// </summary>
        private void Config_Click(object sender, RoutedEventArgs e)
        {
            // After the window has closed the control is disposed and nothing may be started
            // again.
            if (runtimeChannel.IsDisposed)
            {
                return;
            }

            runtimeChannel.Clear(true);
            indicator.IsBusy = true;

            Task.Factory.StartNew(
                     () =>
                     {
                         try
                         {
                             _loop.Dispose();

                             Wait(TimeSpan.FromSeconds(10));

                             // Invoke blocks the worker until the dialog is closed, so StartAsync
                             // in the outer finally runs only after the user is done.
                             Dispatcher.Invoke(new Action(() =>
                             {
                                 try
                                 {
                                     var win = new ConfigWindow(_connection, null)
                                     {
                                         Owner = this
                                     };

                                     win.ShowDialog();
                                 }
                                 catch (Exception ex)
                                 {
                                     MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                                 }
                                 finally
                                 {
                                     indicator.IsBusy = false;
                                     runtimeChannel.Start();
                                 }
                             }));
                         }
                         catch (Exception ex)
                         {
                             Dispatcher.Invoke(new Action<Exception>(err =>
                             {
                                 MessageBox.Show(err.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                             }), ex);
                         }
                         finally
                         {
                             // StartAsync itself takes _lock and returns at once if the window was
                             // closed meanwhile.
                             Task.Factory.StartNew(StartAsync);
                         }
                     });

        }

        /// <summary>
        /// Stops live reading, lets SingleWindow take one reading, and asks MainWindow to store it,
        /// then resumes reading. With a folder connection the result is saved in that folder when
        /// the dialog finished with a read time; with a PortableDevice connection it goes to the
        /// recording folder, which GetRecFolder creates if needed.
        /// </summary>
        private async void Single_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                indicator.IsBusy = true;

                try
                {
                    // Disposing the reader and waiting for the device run off the UI thread, so
                    // the window stays responsive during the up to ten second wait.
                    await Task.Run(() => _loop.Dispose());
                    await Task.Run(() => Wait(TimeSpan.FromSeconds(10)));

                    bool needSave = false;
                    DeviceFolder saveFolder = null;

                    var folder = _connection as DeviceFolder;

                    if (folder != null)
                    {
                        saveFolder = folder;
                    }

                    var readTime = DateTime.MinValue;

                    try
                    {
                        var win = new SingleWindow(_connection) { Owner = this };
                        win.ShowDialog();

                        // ReadTime stays DateTime.MinValue when the dialog did not read anything,
                        // which for a folder connection means nothing is saved.
                        readTime = win.ReadTime;

                        if (win.IsDone && _connection is PortableDevice)
                        {
                            needSave = true;
                            GetRecFolder();
                            saveFolder = _recFolder;
                        }
                        else if (win.IsDone && win.ReadTime != DateTime.MinValue)
                        {
                            needSave = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    finally
                    {
                        indicator.IsBusy = false;
                    }

                    // With a connection that is neither a folder nor a device, saveFolder stays
                    // null and no save is made.
                    if (needSave && saveFolder != null)
                    {
                        var win = Owner as MainWindow;

                        if (win != null)
                        {
                            await win.ReadOne(readTime, saveFolder);
                        }
                    }

                    if (!runtimeChannel.IsDisposed)
                    {
                        runtimeChannel.Start();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    // Reading is restarted even when the dialog or the save failed.
                    await Task.Run(() =>
                    {
                        StartAsync();
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                indicator.IsBusy = false;
            }
        }

        /// <summary>
        /// Builds a 24 by 24 button showing the named image from the Images folder of the
        /// Privilix.Portable assembly, using the SilverImageButton style when that resource exists.
        /// </summary>
        public Button AddExtraButton(string imageName)
        {
            var button = new Button
            {
                Width = 24,
                Height = 24,
                Margin = new Thickness(10, 0, 0, 0)
            };

            var style = FindResource("SilverImageButton") as Style;

            if (style != null)
            {
                button.Style = style;
            }

            var image = new System.Windows.Controls.Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Privilix.Portable;component/Images/" + imageName)) };

            button.Content = image;

            return button;
        }

        #endregion Constructors

        #region Windows message processing

        /// <summary>
        /// When the stored size equals the defaults, the window takes factor of the primary screen,
        /// so 1920 by 1080 at 0.75 gives 1440 by 810; otherwise the stored size is used. Failures
        /// leave the XAML size unchanged.
        /// </summary>
        private void SetWindowSize(double w, double h, double dw = 800, double dh = 600, double factor = 0.75)
        {
            try
            {
                if (w == dw && h == dh)
                {
                    Width = SystemParameters.PrimaryScreenWidth * factor;
                    Height = SystemParameters.PrimaryScreenHeight * factor;
                }
                else
                {
                    Width = w;
                    Height = h;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the CHANNELNAME attribute of the connection folder, or of the measure's parent
        /// when the connection is not a folder, and gives runtimeChannel an index-to-name map. For
        /// duplicate indexes the first name wins; a missing attribute, an empty list or any error
        /// leaves the control's names as they were.
        /// </summary>
        private void GetChannelNams(IDeviceConnection connection, MeasureInfo measure)
        {
            try
            {
                var folder = connection as DeviceFolder;

                if (folder == null && measure != null)
                {
                    folder = measure.Parent;
                }

                if (folder == null)
                {
                    return;
                }

                var channelName = folder.GetAttributeUp("CHANNELNAME");

                if (string.IsNullOrEmpty(channelName))
                {
                    return;
                }

                var names = new Dictionary<int, string>();
                var collection = channelName.StringDeserializeAs<ChannelNameCollection>();

                foreach (var item in collection.Items)
                {
                    if (!names.ContainsKey((int)item.Index))
                    {
                        names.Add((int)item.Index, item.Name);
                    }
                }

                if (names.Count == 0)
                {
                    return;
                }

                runtimeChannel.ChannelNames = names;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the device clock; a year before 2012 or any read error gives the local time, which
        /// makes the device offset zero.
        /// </summary>
        private DateTime GetStartTime()
        {
            try
            {
                var res = SettingsManager.GetTime(_connection);

                if (res.Year < 2012)
                {
                    return DateTime.Now;
                }

                return res;
            }
            catch
            {
                return DateTime.Now;
            }
        }

        /// <summary>
        /// Called by the reader with its own Modbus master; errors give null, which
        /// ProcessBatteryInfo ignores.
        /// </summary>
        private object BatteryCallback(ModbusMaster master)
        {
            try
            {
                return DeviceInfoManager.GetBatteryInfo(_connection, master);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A PortableDevice is returned as is and a DeviceFolder gives its ParentDevice; other
        /// connection types give null.
        /// </summary>
        private static PortableDevice GetDevice(IDeviceConnection connection)
        {
            if (connection is PortableDevice)
            {
                return connection as PortableDevice;
            }
            else if (connection is DeviceFolder)
            {
                return (connection as DeviceFolder).ParentDevice;
            }

            return null;
        }

        /// <summary>
        /// Skips the update while the user holds the left button on the focused slider, so a drag
        /// is not overridden by the playing position.
        /// </summary>
        private void _sliderTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (slider.IsFocused && Mouse.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                {
                    return;
                }

                // With _canMoveSlider false, the ValueChanged caused by this assignment updates
                // the text and progress but does not seek the player.
                _canMoveSlider = false;

                slider.Value = _player.Time.Ticks;

                _canMoveSlider = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on a worker thread; when a settings file path is configured it is deserialized,
        /// tagged with the equipment type of the recording folder or else of the measure's parent,
        /// and handed to runtimeChannel on the UI thread. Errors leave the control without
        /// settings.
        /// </summary>
        private void LoadPdExpertSettings()
        {
            try
            {
                PdExpertSettings settings = null;
                var path = PdSettingsManager.Path;

                if (!string.IsNullOrEmpty(path))
                {
                    settings = path.FileDeserializeAs<PdExpertSettings>();
                }

                if (settings != null)
                {
                    if (_recFolder != null)
                    {
                        settings.CurrentEquipmentType = _recFolder.GetEquipmentType();
                    }
                    else if (_measure != null && _measure.Parent != null)
                    {
                        settings.CurrentEquipmentType = _measure.Parent.GetEquipmentType();
                    }

                    Dispatcher.BeginInvoke(new Action<PdExpertSettings>(s =>
                        {
                            runtimeChannel.PdExpertSettings = s;

                        }), settings);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Accepts only DeviceComplexInfo values and updates the stored device info and the battery
        /// control on the UI thread, but only when the control exists and the info differs from
        /// what it shows.
        /// </summary>
        private void ProcessBatteryInfo(object state)
        {
            try
            {
                if (state == null || !(state is DeviceComplexInfo))
                {
                    return;
                }

                Dispatcher.BeginInvoke(new Action<DeviceComplexInfo>(info =>
                {
                    try
                    {
                        var control = runtimeChannel.BatteryControl as BatteryControl;

                        if (control == null || control.Info.IsEqual(info))
                        {
                            return;
                        }

                        var device = GetDevice(_connection);

                        if (device != null)
                        {
                            device.ComplexInfo = info;
                        }

                        control.Info = info;
                    }
                    catch
                    {
                    }
                }), state);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Handles frames from both the live reader and the playback player on their own thread.
        /// The frame is drawn synchronously on the UI thread, and recording and battery processing
        /// run in finally so they still happen when drawing fails.
        /// </summary>
        private void _loop_NewDataObtained(object sender, MonitorDataObtainedEventArgs e)
        {
            try
            {
                if (_isPlayback)
                {
                    _lastRecievedData = e;
                }

                if (e.Descriptor != null)
                {
                    // Without a chosen channel the lowest-numbered enabled channel is taken; with
                    // channels 3 and 1 enabled, channel 1 is selected.
                    if (_selected.HasValue == false)
                    {
                        if (e.Descriptor != null && e.Descriptor.Data.Any(d => d.IsEnabled))
                        {
                            var data = e.Descriptor.Data.OrderBy(d => d.Channel).FirstOrDefault(d => d.IsEnabled);

                            if (data != null)
                            {
                                _selected = (int)data.Channel;
                            }
                        }
                    }

                    // Invoke waits until the frame has been drawn, so the source does not deliver
                    // the next frame before this one is on screen.
                    Dispatcher.Invoke(new Action<MonitorDataDescriptor>(data =>
                    {
                        try
                        {
                            if (_player != null && _isPlayback)
                            {
                                runtimeChannel.PlaybackTime = _player.Time;
                            }

                            // Channel 0 is drawn while no channel has been selected yet.
                            runtimeChannel.Animate(data, _selected ?? 0, _additional, _loop);
                        }
                        catch
                        {
                        }
                    }), e.Descriptor);

                    // Pushes the filter state chosen in the control back into the reader, which
                    // also turns the null set by _loop_Started into the control's value.
                    if (_loop != null)
                    {
                        _loop.IsFiltered = runtimeChannel.IsFiltered;
                    }
                }
            }
            catch
            {
            }
            finally
            {
                ProcessRec(e);
                ProcessBatteryInfo(e.BatteryInfo);
            }
        }

        /// <summary>
        /// A missing error value returns at once; a zero value returns only when no messages are
        /// shown, so a cleared error still reaches the update below and removes old messages.
        /// </summary>
        private void _loop_DeviceError(object sender, ReaderErrorEventArgs e)
        {
            try
            {
                if (e.Errors.HasValue == false || e.Errors.Value == 0 && runtimeChannel.Messages.Count == 0)
                {
                    return;
                }

                Dispatcher.BeginInvoke(new Action<ushort>(v =>
                {
                    var messages = DeviceErrorManager.GetMessage(_connection.DeviceType, v);

                    // The list is rebuilt only when the messages differ, so a repeated error state
                    // leaves it untouched.
                    if (messages.SequenceEqual(runtimeChannel.Messages) == false)
                    {
                        runtimeChannel.Messages.Clear();

                        foreach (var msg in messages)
                        {
                            runtimeChannel.Messages.Add(msg);
                        }
                    }
                }), e.Errors.Value);
            }
            catch
            {
            }
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Sets _recFolder and returns its path: the connection folder itself, or for a device its
        /// child whose name matches the recording name ignoring case, or a newly created child of
        /// that name. Other connection types and errors give null.
        /// </summary>
        private string GetRecFolder()
        {
            try
            {
                _recFolder = _connection as DeviceFolder;

                if (_recFolder != null)
                {
                    return _recFolder.GetFullPath();
                }

                PortableDevice device = _connection as PortableDevice;

                if (device == null)
                {
                    return null;
                }

                _recFolder = device.Children.FirstOrDefault(c => c.Name.ToLowerInvariant() == _recFolderName.ToLowerInvariant());

                if (_recFolder != null)
                {
                    return _recFolder.GetFullPath();
                }

                _recFolder = new DeviceFolder(device) { Name = _recFolderName };

                // The new folder is added and created through Dispatcher.Invoke, so this runs on
                // the UI thread and has finished before the path is returned.
                Dispatcher.Invoke(new Action<PortableDevice>(d =>
                    {
                        try
                        {
                            d.Children.Add(_recFolder);
                            _recFolder.CreateSelf();
                        }
                        catch
                        {
                        }
                    }), device);

                return _recFolder.GetFullPath();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only live data is recorded, and only while IsRec is on; the first frame after recording
        /// starts creates the player with the recording folder path and the device-time start
        /// stamp.
        /// </summary>
        private void ProcessRec(MonitorDataObtainedEventArgs e)
        {
            try
            {
                if (_isPlayback || !_isRec)
                {
                    return;
                }

                if (_player == null)
                {
                    // The null check is repeated inside the lock, so two frames arriving together
                    // still create a single player.
                    lock (_recLock)
                    {
                        if (_player == null)
                        {
                            _player = new RuntimePlayer(GetRecFolder(), GetDeviceStartTime());
                        }
                    }
                }

                _player.Append(e);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Maps runtimeChannel actions to player and reader calls; gain actions are ignored in
        /// playback because there is no device.
        /// </summary>
        private void runtimeChannel_ActionNeeded(object sender, RuntimeAction e)
        {
            try
            {
                switch (e)
                {
                    case RuntimeAction.Play:

                        if (_player != null)
                        {
                            _player.IsPaused = runtimeChannel.IsPaused;
                        }
                        break;
                    case RuntimeAction.Reading:

                        // Resuming after an overflow pause first clears what was drawn before
                        // playback continues.
                        if (_isPlayback && _autoStopped)
                        {
                            _autoStopped = false;
                            runtimeChannel.ResetAndClear();
                        }

                        if (_player != null)
                        {
                            _player.IsPaused = false;
                        }

                        // Start does nothing in playback, so there Reading only unpauses the
                        // player.
                        Start();
                        break;
                    case RuntimeAction.NoReading:

                        if (_player != null)
                        {
                            _player.IsPaused = true;
                        }

                        // The reader is disposed on a worker thread under _lock.
                        Task.Factory.StartNew(StopAsync);
                        break;
                    case RuntimeAction.GainRequested:

                        if (!_isPlayback)
                        {
                            Task.Factory.StartNew(ReadGainAsync);
                        }

                        break;
                    case RuntimeAction.GainChanged:

                        if (!_isPlayback)
                        {
                            indicator.BusyContent = Ps.PleaseWait;
                            // The busy indicator stays until SetGain runs with the value the
                            // device reports back.
                            indicator.IsBusy = true;
                            Task.Factory.StartNew(WriteGainAsync, runtimeChannel.Gain);
                        }
                        break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sends the requested gain to the device on a worker thread and shows the gain the reader
        /// returns; on failure PDGain.Invalid is shown instead.
        /// </summary>
        private void WriteGainAsync(object state)
        {
            try
            {
                var gain = _loop.SetGain((PDGain)state);

                Dispatcher.BeginInvoke(new Action<PDGain>(SetGain), gain);
            }
            catch
            {
                Dispatcher.BeginInvoke(new Action<PDGain>(SetGain), PDGain.Invalid);
            }
        }

        /// <summary>
        /// The result, PDGain.Invalid when reading fails, is always posted to SetGain, so the
        /// indicator is cleared on both paths.
        /// </summary>
        private void ReadGainAsync()
        {
            PDGain res = PDGain.Invalid;

            try
            {
                res = _loop.GetGain();
            }
            catch
            {
            }
            finally
            {
                Dispatcher.BeginInvoke(new Action<PDGain>(SetGain), res);
            }
        }

        /// <summary>
        /// The gain is assigned while IsGainFrozen is true, and the flag is cleared in finally even
        /// when the assignment throws.
        /// </summary>
        private void SetGain(PDGain gain)
        {
            try
            {
                indicator.IsBusy = false;
                runtimeChannel.IsGainFrozen = true;
                runtimeChannel.Gain = gain;
            }
            catch
            {
            }
            finally
            {
                runtimeChannel.IsGainFrozen = false;
            }
        }

        /// <summary>
        /// Shows the connecting indicator and starts the reader on a worker thread; StartAsync
        /// clears the indicator when it ends.
        /// </summary>
        private void Start()
        {
            if (_isPlayback)
            {
                return;
            }

            indicator.BusyContent = Ps.Connecting;
            indicator.IsBusy = true;

            Task.Factory.StartNew(this.StartAsync);
        }

        public long? Serial { get; private set; }

        private void PreStartChecks(ModbusMaster master)
        {
            try
            {
                if (!Serial.HasValue)
                {
                    var str = SettingsManager.F71(_connection, master, "SERIAL ?;");

                    if (str != null)
                    {
                        str = str.ToUpperInvariant();
                    }

                    if (str.Contains("SERIAL"))
                    {
                        Serial = Convert.ToInt64(str.Replace("SERIAL", string.Empty).Trim().Trim(';').Trim());

                        Dispatcher.BeginInvoke(new Action(SyncSerial));
                    }
                    else
                    {
                        Serial = -1;
                    }
                }
            }
            catch
            {
            }
        }

        private void SyncSerial()
        {
            runtimeChannel.IsDemo = Serial.HasValue && Serial.Value > 65000;
        }

        /// <summary>
        /// Handed to the reader as its callback, so the reader can create its own Modbus masters.
        /// </summary>
        private ModbusMaster GetMaster()
        {
            return _connection.ValdConnection.CreateModbusMasterDelay(1000);
        }

        /// <summary>
        /// Local time minus the stored offset; with the PC at 12:00:00 and the device at 11:59:30
        /// the offset is 30 s, so at 12:10:00 this returns 12:09:30.
        /// </summary>
        private DateTime GetDeviceStartTime()
        {
            return DateTime.Now - _deviceStartTimeOffset;
        }

        private void SerialCheck()
        { }
        /// <summary>
        /// Under _lock: returns if the window was closed, disposes the reader's old master, checks
        /// that the device type is handled, stores the clock offset, checks firmware for TDMM3F,
        /// then configures and starts the reader. Errors reset the buttons to not reading and show
        /// a warning only while the window is active; the indicator is cleared in finally, also on
        /// the early returns.
        /// </summary>
        private void StartAsync()
        {
            lock (_lock)
            {
                try
                {
                    if (runtimeChannel.IsDisposed)
                    {
                        return;
                    }

                    DiposeLoopMaster();

                    if (!SettingsManager.CanHandleDeviceTypeDelay(_connection))
                    {
                        throw new Exception(Ps.WrongDevice);
                    }

                    _deviceStartTimeOffset = DateTime.Now - GetStartTime();

                    if (_connection.DeviceType == "TDMM3F")
                    {
                        var v = SettingsManager.GetVersion(_connection);

                        // A TDMM3F with version below 119 gets a warning and the window closes
                        // instead of reading.
                        if (v < 119)
                        {
                            MessageBox.Show(string.Format(Ps.WrongFirmware, v), Rs.Error, MessageBoxButton.OK, MessageBoxImage.Warning);
                            Dispatcher.BeginInvoke(new Action(() => { Close(); }));
                            return;
                        }
                    }

                    var conn = _connection.ValdConnection;

                    // The reader creates masters through GetMaster and addresses the slave set on
                    // the connection.
                    _loop.Callback = GetMaster;
                    _loop.SlaveAddress = conn.ModbusAddress;

                    _loop.Start();

                    Dispatcher.BeginInvoke(new Action(StartSucess));
                }
                catch (Exception ex)
                {
                    Dispatcher.BeginInvoke(new Action<Exception>((err) =>
                        {
                            runtimeChannel.SetButtonState(RuntimeAction.NoReading);

                            if (IsActive)
                            {
                                MessageBox.Show(err.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                        }), ex);
                }
                finally
                {
                    SetIndicatorBusy(false);
                }
            }
        }

        /// <summary>
        /// Puts the control into the reading state and, if automatic recording is enabled and
        /// recording is off, triggers the record button as if clicked.
        /// </summary>
        public void StartSucess()
        {
            try
            {
                runtimeChannel.SetButtonState(RuntimeAction.Reading);

                if (!runtimeChannel.IsRec && Os.Default.AutoRecording)
                {
                    runtimeChannel.RecClick();
                }
            }
            catch
            {
            }
        }

        private void DiposeLoopMaster()
        {
            try
            {
                if (_loop.Master != null)
                {
                    _loop.Master.Dispose();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Disposes the reader under _lock, so it cannot overlap a StartAsync; playback has no
        /// reader to stop.
        /// </summary>
        private void StopAsync()
        {
            lock (_lock)
            {
                try
                {
                    if (_isPlayback)
                    {
                        return;
                    }

                    _loop.Dispose();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, Rs.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void SetIndicatorBusy(bool isBusy)
        {
            Dispatcher.BeginInvoke(new Action<bool>(b =>
            {
                indicator.IsBusy = b;
            }), isBusy);
        }

        /// <summary>
        /// Ctrl or the additional flag sets the second channel, ignored when it equals the primary;
        /// a plain choice sets the primary and drops the second. With primary 1, Ctrl on 3 gives 1
        /// and 3, then choosing 2 gives only 2.
        /// </summary>
        private void runtimeChannel_ChannelNeeded(object sender, int number, bool additional)
        {
            try
            {
                if (((Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) == true) || additional)
                {
                    if (_selected == number)
                    {
                        return;
                    }

                    _additional = number;
                }
                else
                {
                    _selected = number;
                    _additional = null;
                }

                _isPaused = runtimeChannel.IsPaused;

                // A paused playback gets no new frames, so the last one is passed through the
                // frame handler again to redraw with the new channels.
                if (_isPlayback && _isPaused && _lastRecievedData != null)
                {
                    _loop_NewDataObtained(_player, _lastRecievedData);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Live reading starts once the window is loaded; in playback Start returns at once.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static void TryDelete(string fileName)
        {
            try
            {
                System.IO.File.Delete(fileName);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Disposes the player and, for a live recording, keeps or deletes its file. A file with
        /// fewer than two index entries is deleted without asking; otherwise the user chooses, and
        /// a kept file is registered as a measure of the recording folder and converted in the
        /// background. The player is always null afterwards.
        /// </summary>
        private void SaveRec()
        {
            try
            {
                if (_player != null)
                {
                    _player.Dispose();
                }

                if (_isPlayback || _player == null)
                {
                    return;
                }

                if (!System.IO.File.Exists(_player.Filename))
                {
                    return;
                }

                // A null IndexCount skips this check and goes straight to the question.
                if (_player.IndexCount.HasValue)
                {
                    if (_player.IndexCount.Value < 2)
                    {
                        TryDelete(_player.Filename);
                        return;
                    }
                }

                if (MessageBox.Show(Ps.RecordingSave, Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                {
                    TryDelete(_player.Filename);
                }
                else if (_recFolder != null)
                {
                    var info = new MeasureInfo(_recFolder, _player.Created, true);
                    _player = null;

                    info.HeaderParameters = info.LoadHeaderParameters();

                    _recFolder.Measures.Add(info);
                    _recFolder.AllChildren.Reset();

                    Task.Factory.StartNew(TryConvert, info);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _player = null;
            }
        }

        /// <summary>
        /// Reopens the saved measure file in the mode given by false and runs Convert on it;
        /// failures are ignored, leaving the measure as recorded.
        /// </summary>
        private void TryConvert(object state)
        {
            var measure = state as MeasureInfo;

            if (measure == null)
            {
                return;
            }

            try
            {
                using (var player = new RuntimePlayer(measure.FileName, false))
                {
                    player.Convert();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// If schematic data was saved while the window was open, reloads the connection folder, or
        /// for a device the folder whose path equals SavePath, by clearing and recreating its
        /// children and expanding it.
        /// </summary>
        private void CheckRfm()
        {
            try
            {
                if (LocationShematicDatabase.DataWasSaved)
                {
                    var folder = _connection as DeviceFolder;

                    if (folder == null)
                    {
                        var device = _connection as PortableDevice;

                        if (device != null)
                        {
                            folder = device.GetAllFolders().FirstOrDefault(f => f.GetFullPath() == LocationShematicDatabase.SavePath);
                        }
                    }

                    if (folder != null)
                    {
                        folder.Children.Clear();
                        folder.Measures.Clear();
                        folder.CreateChildren(false);
                        folder.IsExpanded = true;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs in order: folder reload, recording save (which may ask the user), slider timer
        /// stop, detaching the reader from this window, saving control and size settings, then
        /// disposing the reader and the control.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                CheckRfm();
                SaveRec();

                if (_sliderTimer != null)
                {
                    _sliderTimer.Tick -= _sliderTimer_Tick;
                    _sliderTimer.Stop();
                }

                if (_loop != null)
                {
                    _loop.NewDataObtained -= _loop_NewDataObtained;
                    _loop.BatteryCallback = null;
                }

                runtimeChannel.Save();

                Bs.Default.Save();

                // Size is stored only in the normal state, so a maximized or minimized size is not
                // saved.
                if (WindowState == WindowState.Normal)
                {
                    Bs.Default.OnlineDataH = this.ActualHeight;
                    Bs.Default.OnlineDataW = this.ActualWidth;
                    Bs.Default.Save();
                }

                // Disposed on a worker thread under _lock, so a StartAsync still in progress
                // finishes first and closing does not block behind it.
                Task.Factory.StartNew(DisposeAsync);

                // Once disposed, runtimeChannel.IsDisposed makes a later StartAsync or
                // Config_Click return without touching the device.
                runtimeChannel.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on a worker thread under _lock, the same lock StartAsync and StopAsync take.
        /// </summary>
        private void DisposeAsync()
        {
            lock (_lock)
            {
                try
                {
                    if (_loop != null)
                    {
                        _loop.Dispose();
                    }
                }
                catch
                {
                }
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
        }
        #endregion

        /// <summary>
        /// Maps value linearly from min..max onto minScale..maxScale and clamps the result; 50 in
        /// 0..200 onto 0..1 gives 0.25. When min equals max the division gives NaN or infinity, and
        /// minScale is returned.
        /// </summary>
        private static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            var res = minScale + (value - min) / (max - min) * (maxScale - minScale);

            if (double.IsNaN(res) || double.IsInfinity(res))
            {
                return minScale;
            }

            if (res < minScale)
            {
                return minScale;
            }

            if (res > maxScale)
            {
                return maxScale;
            }

            return res;
        }

        private void slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                if (_measure != null)
                {
                    // In playback the text shows elapsed time from the start rounded to whole
                    // seconds, so 90.4 s shows as 00:01:30; otherwise the absolute time is shown.
                    sliderText.Text = TimeSpan.FromSeconds(Math.Round((new DateTime((long)slider.Value) - new DateTime((long)slider.Minimum)).TotalSeconds)).ToString();
                }
                else
                {
                    sliderText.Text = new DateTime((long)slider.Value).ToString();
                }

                taskbar.ProgressValue = Scale(slider.Value, slider.Minimum, slider.Maximum, 0, 1);

                // Seeking happens only for user changes: the timer and slider_MouseDown set
                // _canMoveSlider to false while they set the value.
                if (_player == null || !_canMoveSlider)
                {
                    return;
                }

                // The player's time is set on a worker thread, and the display is cleared so old
                // and new positions are not drawn together.
                Task.Factory.StartNew(
                    new Action<object>(SetPlaybackTime),
                    new DateTime((long)slider.Value));

                runtimeChannel.ResetAndClear();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Jumps to the clicked point: with a 400 pixel wide slider over 0..1000 ticks, a click at
        /// x 100 gives 250. The seek is sent once here, with _canMoveSlider off so ValueChanged
        /// does not send it again.
        /// </summary>
        private void slider_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                _canMoveSlider = false;

                var position = e.GetPosition(slider);
                var value = Scale(position.X, 0, slider.ActualWidth, slider.Minimum, slider.Maximum);
                slider.Value = value;

                Task.Factory.StartNew(
                    new Action<object>(SetPlaybackTime),
                    new DateTime((long)value));

                runtimeChannel.ResetAndClear();
            }
            catch
            {
            }
            finally
            {
                _canMoveSlider = true;
            }
        }

        /// <summary>
        /// Raised by the player and handled on the UI thread. The first overflow only clears the
        /// display; later ones pause playback when AutoStop is on, otherwise they clear again. The
        /// count grows on every call.
        /// </summary>
        private void _player_Overflow(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (runtimeChannel.AutoStop && _isPlayback && overflowCount > 0)
                    {
                        _autoStopped = true;
                        runtimeChannel.ForceClickPause();
                    }
                    else
                    {
                        runtimeChannel.ResetAndClear();
                    }

                    overflowCount += 1;
                }
                catch
                {
                }
            }));
        }

        /// <summary>
        /// Runs on a worker thread from the slider handlers; a failed seek is ignored.
        /// </summary>
        private void SetPlaybackTime(object state)
        {
            try
            {
                _player.Time = (DateTime)state;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Backing flag read by ProcessRec on the reader thread to decide whether frames are
        /// appended.
        /// </summary>
        public bool IsRec
        {
            get
            {
                return _isRec;
            }

            set
            {
                _isRec = value;
            }
        }

        private bool _isRec;

        /// <summary>
        /// Copies the control's record state; turning recording off saves or discards the file
        /// through SaveRec.
        /// </summary>
        private void runtimeChannel_IsRecChanged(object sender, EventArgs e)
        {
            try
            {
                _isRec = runtimeChannel.IsRec;

                if (!_isRec)
                {
                    SaveRec();
                }
            }
            catch
            {
            }
        }
    }
}
