/*
 * Lets the user pick two partial-discharge channels for a recording and opens a location window
 * over their pulses, or opens a 3D arrival-time window over the whole recording. The constructor
 * restores the last channels and mode from application settings and keeps the window disabled.
 * Window_Loaded builds the two channel lists and enables the window, and on a worker thread looks
 * for recordings in joined folders that share this recording's time, handing them to the UI
 * thread. Done reloads the location settings and either pairs two channels of this device, loading
 * data on a worker thread, or pairs one channel here with one channel of another device's
 * recording. Each location window, once closed, writes settings back to the folder attribute and
 * the application settings, then closes this window.
 */
using CustomControls.WPF.Theme.Silver;
using JalvaRel.Data;
using JalvaRel.Data.Processing;
using JalvaRel.Location;
using JalvaRel.Server.Diagnostic.Charts;
using Privilix.Portable.DataModel;
using Privilix.Portable.Properties;
using Privilix.Portable.ViewModels;
using netExtensionLib.Xml;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Privilix.Portable
{
    /// <summary>
    /// Interaction logic for PdLocationWindow.xaml
    /// </summary>
    public partial class PdLocationWindow : Window
    {
        /// <summary>
        /// Device list passed in by the caller; it is stored here but not read by any method of
        /// this window.
        /// </summary>
        private readonly DeviceList _devices;
        /// <summary>
        /// Recording the window was opened for; its parent folder supplies the device type, the
        /// folder path and the stored location settings.
        /// </summary>
        private readonly MeasureInfo _measure;
        /// <summary>
        /// Zero-based channel for the first side of the location, set from saved settings and
        /// updated by the radio buttons in lc0.
        /// </summary>
        private int _channel0;
        /// <summary>
        /// Zero-based channel for the second side; the initial 1 is replaced in the constructor by
        /// the saved value.
        /// </summary>
        private int _channel1 = 1;
        /// <summary>
        /// Processor settings handed to the location windows; InitSettings rebuilds them on each
        /// Done, and they may be replaced wholesale by the copy stored in the folder.
        /// </summary>
        private GISPulseProcessorSettings _settings = new GISPulseProcessorSettings();
        /// <summary>
        /// Recordings with the same time as _measure found in joined folders; filled on a worker
        /// thread by FindMeasures and bound to measureList on the UI thread.
        /// </summary>
        private List<MeasureInfo> _device2measures;
        /// <summary>
        /// Recordings selected by the caller; they are added to the single-device analysis only
        /// when this set contains _measure.
        /// </summary>
        private readonly IEnumerable<MeasureInfo> _selectedMeasures;
        /// <summary>
        /// Wrapper that is serialized into the folder attribute; its Settings property carries
        /// _settings.
        /// </summary>
        private LineSettingsSummary _settingsSummary = new LineSettingsSummary();
        /// <summary>
        /// File name, inside the recording's folder, of the sensor pack that the 3D window loads
        /// and saves.
        /// </summary>
        public const string SETTINGSNAME = "3d-location-settings.3dls";

        public PdLocationWindow(DeviceList devices, MeasureInfo measure, IEnumerable<MeasureInfo> selectedMeasures)
        {
            // Fields are assigned before InitializeComponent, so handlers raised while the XAML
            // loads see the saved channels.
            _selectedMeasures = selectedMeasures;
            _channel0 = Settings.Default.PDL_C0;
            _channel1 = Settings.Default.PDL_C1;
            _devices = devices;
            _measure = measure;
            InitializeComponent();
            // The mode radio buttons are set explicitly both ways, since the saved flag decides
            // between single-device and two-device location.
            if (Settings.Default.PDL_Single)
            {
                one.IsChecked = true;
                multy.IsChecked = false;
            }
            else
            {
                one.IsChecked = false;
                multy.IsChecked = true;
            }

            // For example, a title "Location" with folder "Dev1" and recording "M5" becomes
            // "Location <Dev1/M5>".
            Title = string.Format("{0} <{1}/{2}>", Title, measure.Parent.Name, measure.Name);
            // The window stays disabled until Window_Loaded has filled the channel lists; its
            // finally block enables it again.
            IsEnabled = false;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Default choice of six channels, 0 to 5, used when no plugin is found or it
                // reports no enabled channels.
                List<int> channels = new List<int> { 0, 1, 2, 3, 4, 5 };
                var browser = DeviceBrowserManager.GetPlugin(_measure.Parent?.DeviceType);
                if (browser != null)
                {
                    // Asking the plugin for enabled channels may touch data, so it runs on a
                    // worker thread and the handler resumes on the UI thread.
                    var allowedChannels = await Task.Run(() => browser.GetActualEnabledChannels(_measure));
                    if (allowedChannels != null && allowedChannels.Count > 0)
                    {
                        channels.Clear();
                        channels.AddRange(allowedChannels.Select(a => (int)a));
                    }
                }

                // Both lists get one radio button per channel in ascending order; Tag keeps the
                // zero-based number and the label shows it plus one, so channel 0 reads "Channel
                // 1".
                foreach (var num in channels.OrderBy(j => j))
                {
                    var item0 = new RadioButton
                    {
                        Tag = num,
                        Content = string.Format("{0} {1}", Privilix.Portable.Properties.Resources.Channel, num + 1)
                    };
                    // The saved channel is pre-checked before the Checked handler is attached, so
                    // restoring it does not fire r0_Checked.
                    if (num == _channel0)
                    {
                        item0.IsChecked = true;
                    }

                    item0.Checked += r0_Checked;
                    lc0.Items.Add(item0);
                    var item1 = new RadioButton
                    {
                        Tag = num,
                        Content = string.Format("{0} {1}", Privilix.Portable.Properties.Resources.Channel, num + 1)
                    };
                    if (num == _channel1)
                    {
                        item1.IsChecked = true;
                    }

                    item1.Checked += r1_Checked;
                    lc1.Items.Add(item1);
                }

                // The related recordings are searched off the UI thread; FindMeasures posts its
                // result back through the dispatcher.
                await Task.Run(() =>
                {
                    FindMeasures();
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on success and on failure, so the window is always usable after loading.
                if (!IsEnabled)
                {
                    IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Runs on a worker thread. It collects the recordings from all folders joined to this
        /// recording's folder that have exactly the same Time, excluding this recording and any
        /// duplicates, and loads their header parameters before handing them to the UI thread. With
        /// no joined folder or no match, nothing is posted and the list stays unbound. Errors are
        /// swallowed.
        /// </summary>
        private void FindMeasures()
        {
            try
            {
                var folderjoin = _measure.Parent.GetJoinedFolder();
                if (folderjoin == null)
                    return;
                _device2measures = folderjoin.GetAllFolders().SelectMany(f => f.Measures).Where(m => m.Time == _measure.Time && m != _measure).Distinct().OrderByDescending(m => m.Time).ToList();
                if (_device2measures.Count > 0)
                {
                    foreach (var dm in _device2measures)
                    {
                        // Header parameters are loaded here on the worker thread, which keeps the
                        // UI thread free when the list shows them.
                        dm.HeaderParameters = dm.LoadHeaderParameters();
                    }
                    // measureList can only be touched on the UI thread, so the binding is posted
                    // there.
                    Dispatcher.BeginInvoke(new Action(SyncMeasures));
                }
            }
            catch
            {
            }
        }

        private void SyncMeasures()
        {
            try
            {
                // Binds the list of other-device recordings and selects the first, so the
                // two-device mode has a partner preselected.
                measureList.ItemsSource = _device2measures;
                if (_device2measures.Count > 0)
                {
                    emptyLabel.Visibility = Visibility.Collapsed;
                }

                measureList.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void r1_Checked(object sender, RoutedEventArgs e)
        {
            // Tag holds the zero-based channel number set in Window_Loaded.
            _channel1 = (int)(sender as FrameworkElement).Tag;
        }

        private void r0_Checked(object sender, RoutedEventArgs e)
        {
            _channel0 = (int)(sender as FrameworkElement).Tag;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                return;
            }

            // Enter runs the same action as the Done button.
            if (e.Key == Key.Return)
            {
                Done();
            }
        }

        private void done_Click(object sender, RoutedEventArgs e)
        {
            Done();
        }

        private static string GetName(MeasureInfo info, int channel)
        {
            // Label such as "Dev1/M5 (Channel 3)" for channel index 2; the index is shown
            // one-based.
            return string.Format("{0}/{1} ({2} {3})", info.Parent.Name, info.Name, Privilix.Portable.Properties.Resources.Channel, channel + 1);
        }

        /// <summary>
        /// Builds _settings for one location run. Values from application settings come first; if
        /// the folder attribute holds a serialized summary, its settings replace the object
        /// entirely. A summary that fails to deserialize leaves fresh default settings, not the
        /// application values.
        /// </summary>
        private void InitSettings()
        {
            // Scale factors are loaded first so that ScaleFactorManager.FactorList and GetFactor
            // read current data.
            ScaleFactorManager.Load();
            _settings.Distance = Settings.Default.PDL_Distance;
            _settings.MaxDistance = Settings.Default.PDL_MaxDistance;
            _settings.IsRelative = Settings.Default.PDL_Relative;
            _settings.OffsetInNs = Settings.Default.PDL_UseNs;
            _settings.Offset0 = Settings.Default.PDL_Offset0;
            _settings.Offset1 = Settings.Default.PDL_Offset1;
            _settings.Offset0Meters = Settings.Default.PDL_Offset0m;
            _settings.Offset1Meters = Settings.Default.PDL_Offset1m;
            // Location settings stored on the recording's folder take precedence over the
            // application-wide defaults.
            var lsSet = _measure.Parent.GetAttributeUp("CABLELOCATIONSETTINGS2C");
            if (!string.IsNullOrEmpty(lsSet))
            {
                try
                {
                    _settingsSummary = lsSet.StringDeserializeAs<LineSettingsSummary>();
                    _settings = _settingsSummary.Settings;
                }
                catch
                {
                    _settings = new GISPulseProcessorSettings();
                }
            }
        }

        /// <summary>
        /// Looks up the scale factors for the two given keys and stores each one only when a factor
        /// is found; otherwise the current value is kept.
        /// </summary>
        private void SetFactor(double f, double fs)
        {
            var sf = ScaleFactorManager.GetFactor(f);
            if (sf != null)
            {
                _settings.ShortFactor = sf;
            }

            var sfs = ScaleFactorManager.GetFactor(fs);
            if (sfs != null)
            {
                _settings.ShortFactorSensor = sfs;
            }
        }

        /// <summary>
        /// Persists the state after a location window closes: first the folder attribute, then the
        /// chosen channels, mode and settings in application settings, then the scale factors.
        /// </summary>
        private void SaveSettings()
        {
            SaveFolderLocationSettings();
            Settings.Default.PDL_C0 = _channel0;
            Settings.Default.PDL_C1 = _channel1;
            Settings.Default.PDL_Distance = _settings.Distance;
            // The short factors are stored through .Value, so they are expected to be set at this
            // point.
            Settings.Default.PDL_SF = _settings.ShortFactor.Value;
            Settings.Default.PDL_MaxDistance = _settings.MaxDistance;
            Settings.Default.PDL_Relative = _settings.IsRelative;
            Settings.Default.PDL_Single = one.IsChecked.GetValueOrDefault();
            Settings.Default.PDL_UseNs = _settings.OffsetInNs;
            Settings.Default.PDL_Offset0 = _settings.Offset0;
            Settings.Default.PDL_Offset1 = _settings.Offset1;
            Settings.Default.PDL_Offset0m = _settings.Offset0Meters;
            Settings.Default.PDL_Offset1m = _settings.Offset1Meters;
            Settings.Default.PDL_SFSensor = _settings.ShortFactorSensor.Value;
            ScaleFactorManager.Save();
        }

        /// <summary>
        /// Writes the current settings, inside the summary, back to the folder attribute read by
        /// InitSettings; any failure is ignored so the application settings are still saved.
        /// </summary>
        private void SaveFolderLocationSettings()
        {
            try
            {
                _settingsSummary.Settings = _settings;
                _measure.Parent.AddAttribute("CABLELOCATIONSETTINGS2C", _settingsSummary.StringSerializeAs<LineSettingsSummary>());
                _measure.Parent.SaveAttributes();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts the location chosen by the mode buttons. Single-device mode loads data on a
        /// worker thread and ends in ShowSingleDevice. Two-device mode loads both recordings on the
        /// UI thread and opens the location window directly.
        /// </summary>
        private void Done()
        {
            try
            {
                // Settings are reloaded on every attempt, so edits saved by a previous location
                // window are picked up.
                InitSettings();
                if (one.IsChecked.GetValueOrDefault())
                {
                    // Two identical channels cannot be located against each other, so the user is
                    // warned and nothing is loaded.
                    if (_channel0 == _channel1)
                    {
                        MessageBox.Show(Privilix.Portable.Properties.Resources.PDL_WrongChannel, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // The busy indicator stays on until ShowSingleDevice, or the error path of
                    // LoadSingleDevice, clears it on the UI thread.
                    indicator.IsBusy = true;
                    Task.Factory.StartNew(LoadSingleDevice);
                }
                else
                {
                    // Two-device mode: the partner is the recording picked in measureList; with
                    // none selected the action silently does nothing.
                    var m1 = measureList.SelectedItem as MeasureInfo;
                    if (m1 == null)
                        return;
                    var browser = DeviceBrowserManager.GetPlugin(_measure.Parent.ParentDevice.Type);
                    if (browser == null)
                        return;
                    var d0 = browser.GetData<IPdDevice<IComplexPulse>>(DeviceMeasurement.Load(_measure));
                    if (d0 == null)
                    {
                        MessageBox.Show(Privilix.Portable.Properties.Resources.PDL_WrongData, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    var d1 = browser.GetData<IPdDevice<IComplexPulse>>(DeviceMeasurement.Load(m1));
                    if (d1 == null)
                    {
                        MessageBox.Show(Privilix.Portable.Properties.Resources.PDL_WrongData, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // The two recordings must share a sync type, and that type must not be E_Send;
                    // otherwise the user is warned.
                    if ((InterdeviceSync)d0.SyncType == InterdeviceSync.E_Send || d0.SyncType != d1.SyncType)
                    {
                        MessageBox.Show(Privilix.Portable.Properties.Resources.PDL_WrongSync, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    var set0 = new PulseGroup { Channel = _channel0 };
                    var set1 = new PulseGroup { Channel = _channel1 };
                    // Takes the first enabled channel whose number matches the chosen channel, or
                    // null if there is none.
                    var e0 = d0.FirstOrDefault(c => c.IsEnabled && c.Number == _channel0);
                    var e1 = d1.FirstOrDefault(c => c.IsEnabled && c.Number == _channel1);
                    // Each group is stamped with its own recording's time.
                    set0.Add(e0, _measure.Time);
                    set1.Add(e1, m1.Time);
                    var window = new GISLocationWindow(set0, set1, _settings, (InterdeviceSync)d0.SyncType, GetName(_measure, _channel0), GetName(m1, _channel1), ScaleFactorManager.FactorList);
                    window.Owner = Owner;
                    window.Title = Title;
                    window.ShowDialog();
                    // Settings are saved only after the modal location window returns, so changes
                    // made there are persisted.
                    SaveSettings();
                    Close();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs on the UI thread after LoadSingleDevice. It clears the busy indicator and rejects
        /// missing or empty pulse groups. Otherwise it opens the location window with sync type
        /// E_Send, naming both sides after this recording.
        /// </summary>
        private void ShowSingleDevice(PulseGroup set0, PulseGroup set1)
        {
            try
            {
                indicator.IsBusy = false;
                if (set0 == null || set1 == null || set0.Items.Count == 0 || set1.Items.Count == 0)
                {
                    MessageBox.Show(Privilix.Portable.Properties.Resources.PDL_WrongData, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var window = new GISLocationWindow(set0, set1, _settings, InterdeviceSync.E_Send, GetName(_measure, _channel0), GetName(_measure, _channel1), ScaleFactorManager.FactorList);
                window.Owner = Owner;
                // Distinct recording times of both groups, sorted. A single time keeps the plain
                // title; several times add the range, e.g. 10:00 and 10:05 give "Title (10:00 -
                // 10:05)".
                var dates = set0.Items.Select(i => i.Time).Concat(set1.Items.Select(j => j.Time)).Distinct().OrderBy(t => t).ToArray();
                if (dates.Length == 1)
                {
                    window.Title = Title;
                }
                else
                {
                    window.Title = string.Format("{0} ({1} - {2})", Title, dates[0], dates[dates.Length - 1]);
                }

                window.ShowDialog();
                SaveSettings();
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs on a worker thread. It fills one pulse group per chosen channel from this recording
        /// and, when the caller's selection includes this recording, from every other selected
        /// recording, each stamped with its own time. It then posts both groups to
        /// ShowSingleDevice. With no plugin it returns without posting.
        /// </summary>
        private void LoadSingleDevice()
        {
            try
            {
                var browser = DeviceBrowserManager.GetPlugin(_measure.Parent.ParentDevice.Type);
                if (browser == null)
                {
                    return;
                }

                PulseGroup g0 = new PulseGroup();
                PulseGroup g1 = new PulseGroup();
                var d0 = browser.GetData<IPdDevice<IComplexPulse>>(DeviceMeasurement.Load(_measure));
                if (d0 != null)
                {
                    g0.Add(d0.FirstOrDefault(c => c.IsEnabled && c.Number == _channel0), _measure.Time);
                    g1.Add(d0.FirstOrDefault(c => c.IsEnabled && c.Number == _channel1), _measure.Time);
                }

                // Other selected recordings are added only when the selection contains _measure;
                // the loop skips _measure itself so its data is not added twice.
                if (_selectedMeasures != null && _selectedMeasures.Contains(_measure))
                {
                    foreach (var m in _selectedMeasures)
                    {
                        if (m != _measure)
                        {
                            var d1 = browser.GetData<IPdDevice<IComplexPulse>>(DeviceMeasurement.Load(m));
                            if (d1 != null)
                            {
                                g0.Add(d1.FirstOrDefault(c => c.IsEnabled && c.Number == _channel0), m.Time);
                                g1.Add(d1.FirstOrDefault(c => c.IsEnabled && c.Number == _channel1), m.Time);
                            }
                        }
                    }
                }

                Dispatcher.BeginInvoke(new Action<PulseGroup, PulseGroup>(ShowSingleDevice), g0, g1);
            }
            catch (Exception ex)
            {
                // The indicator is cleared through the dispatcher because this method runs off the
                // UI thread.
                Dispatcher.BeginInvoke(new Action(() => { indicator.IsBusy = false; }));
                MessageBox.Show(ex.Message, Privilix.Portable.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds a sensor list for a collection of pulse groups: groups are bucketed by device
        /// key, and each channel is named from the folder's CHANNELNAME attribute or else as
        /// "Channel N+1". It then opens the newer location window with the stored schematic
        /// database and sync type E_Send. Like ShowSingleDevice, it titles the window with the time
        /// range and saves settings when it closes.
        /// </summary>
        private void ShowSingleDeviceNew(PulseGroupCollection set)
        {
            try
            {
                indicator.IsBusy = false;
                var channels = new List<SensorId>();
                foreach (var grp in set.Items.GroupBy(i => i.DeviceKey))
                {
                    ChannelNameCollection cc = null;
                    // The folder is read from the first group's Tag; LoadSingleDeviceNew stores
                    // the recording's folder there.
                    var f = grp.First().Tag as DeviceFolder;
                    if (f != null)
                    {
                        var cs = f.GetAttribute("CHANNELNAME");
                        if (!string.IsNullOrEmpty(cs))
                        {
                            cc = cs.StringDeserializeAs<ChannelNameCollection>();
                        }
                    }
                    foreach (var item in grp)
                    {
                        string cname = null;
                        if (cc != null)
                        {
                            // Looks up a custom name whose Index equals the zero-based channel
                            // number; if none is found, the default label below is used.
                            cname = cc.Items.Where(i => i.Index == item.Channel).Select(i => i.Name)
                                .FirstOrDefault();
                        }

                        if (string.IsNullOrEmpty(cname))
                        {
                            cname = string.Format("{0} {1}", Privilix.Portable.Properties.Resources.Channel,
                                item.Channel + 1);
                        }

                        channels.Add(new SensorId
                        {
                            Key = item.DeviceKey,
                            Channel = (uint)item.Channel,
                            Name = cname
                        });
                    }
                }

                // The schematic database root is set to the recording's folder path before Load,
                // so the schematic is read from that folder.
                LocationShematicDatabase.Root = _measure.Parent.GetFullPath();
                var window = new GISLocationWindowNew(set, _settings, InterdeviceSync.E_Send, channels
                    ,
                    ScaleFactorManager.FactorList, LocationShematicDatabase.Load())
                {
                    Owner = Owner
                };
                var dates = set.Items.SelectMany(g => g.Items).Select(i => i.Time).Distinct().OrderBy(t => t)
                    .ToArray();
                if (dates.Length == 1)
                {
                    window.Title = Title;
                }
                else
                {
                    window.Title = string.Format("{0} ({1} - {2})", Title, dates[0], dates[dates.Length - 1]);
                }

                window.ShowDialog();
                SaveSettings();
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Worker-thread counterpart of LoadSingleDevice for all channels. It creates one group for
        /// each enabled channel of this recording, keyed by the folder path. It then appends pulses
        /// from the other selected recordings to the group with the same channel number and posts
        /// the collection to ShowSingleDeviceNew.
        /// </summary>
        private void LoadSingleDeviceNew()
        {
            try
            {
                var browser = DeviceBrowserManager.GetPlugin(_measure.Parent.ParentDevice.Type);
                if (browser == null)
                {
                    return;
                }

                PulseGroupCollection cc = new PulseGroupCollection();
                var d0 = browser.GetData<IPdDevice<IComplexPulse>>(DeviceMeasurement.Load(_measure));
                if (d0 != null)
                {
                    foreach (var p in d0.Where(p => p.IsEnabled))
                    {
                        var g = new PulseGroup()
                        {
                            Channel = p.Number,
                            DeviceKey = _measure.Parent.GetFullPath(),
                            Tag = _measure.Parent
                        };
                        g.Add(p, _measure.Time);
                        cc.Items.Add(g);
                    }
                }

                if (_selectedMeasures != null && _selectedMeasures.Contains(_measure))
                {
                    foreach (var m in _selectedMeasures)
                    {
                        if (m != _measure)
                        {
                            var d1 = browser.GetData<IPdDevice<IComplexPulse>>(DeviceMeasurement.Load(m));
                            if (d1 != null)
                            {
                                foreach (var p in d1.Where(p => p.IsEnabled))
                                {
                                    // Channels that are enabled in another recording but not in
                                    // this one have no group and are dropped.
                                    var g = cc.Items.FirstOrDefault(x => x.Channel == p.Number);
                                    if (g != null)
                                    {
                                        g.Add(p, m.Time);
                                    }
                                }
                            }
                        }
                    }
                }

                Dispatcher.BeginInvoke(new Action<PulseGroupCollection>(ShowSingleDeviceNew), cc);
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(new Action(() => { indicator.IsBusy = false; }));
                MessageBox.Show(ex.Message, Privilix.Portable.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Returns this recording's device data followed by that of each other selected recording,
        /// each with its time. The extra recordings are included only when the selection contains
        /// this recording. Returns null when no plugin is found or this recording's data cannot be
        /// loaded.
        /// </summary>
        public TR60DataList GetTr60Data()
        {
            var browser = DeviceBrowserManager.GetPlugin(_measure.Parent.ParentDevice.Type);
            if (browser == null)
            {
                return null;
            }

            TR60DataList cc = new TR60DataList();
            var d0 = browser != null ? browser.GetData<IPdDevice<IComplexPulse>>(DeviceMeasurement.Load(_measure)) : null;
            if (d0 == null)
            {
                return null;
            }

            cc.Items.Add(new TR60Data()
            {
                Data = d0,
                Time = _measure.Time
            });
            if (_selectedMeasures != null && _selectedMeasures.Contains(_measure))
            {
                foreach (var m in _selectedMeasures)
                {
                    if (m != _measure)
                    {
                        var d1 = browser.GetData<IPdDevice<IComplexPulse>>(DeviceMeasurement.Load(m));
                        if (d1 != null)
                        {
                            cc.Items.Add(new TR60Data()
                            {
                                Data = d1,
                                Time = m.Time
                            });
                        }
                    }
                }
            }

            return cc;
        }

        /// <summary>
        /// Opens the 3D location window for this recording's data with the sensor pack stored in
        /// its folder; the window is disabled while loading and showing and re-enabled in finally.
        /// </summary>
        private async void loc3d_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                IsEnabled = false;
                var c = DeviceBrowserManager.GetPlugin(_measure.Parent.ParentDevice.Type)?.GetData<IPdDevice<IComplexPulse>>(DeviceMeasurement.Load(_measure));
                if (c != null)
                {
                    var d = c;
                    var pack = await TOA3DWindow.LoadSensorPack(Path.Combine(_measure.Parent.GetFullPath(), SETTINGSNAME));
                    // SaveSettings is passed as a method group; the overload taking a PDSensorPack
                    // is the one that matches the callback, so the 3D window saves the pack to the
                    // same file it was loaded from.
                    Window w = new TOA3DWindow(d, pack, SaveSettings);
                    w.Owner = this;
                    w.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsEnabled = true;
            }
        }

        /// <summary>
        /// Serializes the sensor pack to SETTINGSNAME in the recording's folder on a worker thread;
        /// any error is ignored.
        /// </summary>
        private async Task SaveSettings(PDSensorPack pack)
        {
            string path;
            try
            {
                path = Path.Combine(_measure.Parent.GetFullPath(), SETTINGSNAME);
                await Task.Run(() => pack.FileSerializeAs(path));
            }
            catch
            {
            }
        }
    }
}
