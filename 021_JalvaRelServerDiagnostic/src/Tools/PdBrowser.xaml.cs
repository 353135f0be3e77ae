/*
 * Shows the pulse data of one device at one saved time in a WPF window, and lets the user move
 * between stored measurements, merge a time range, run extensions, locate sources and export. The
 * three-argument constructor stores the pulses, the SignalBrowserContext and the PDBrowserContext,
 * then leaves the window disabled and busy until TryShow pushes the pulses into the pdBrowser
 * control. Database reads and plugin loads run on thread-pool tasks, and their results reach the
 * UI through the Dispatcher. _context.Time is the current measurement time that every query is
 * built around. _loadRangeArgs is set by a range selection and cleared by Shift, and LocationAsync
 * checks it to choose between the current time and a whole range.
 */
using JalvaRel.CommonObjects;
using JalvaRel.CommonObjects.Selectors;
using JalvaRel.Data;
using DeviceMeasurement = JalvaRel.Data.CommonDataModel.DeviceMeasurement;
using JalvaRel.Data.Processing;
using JalvaRel.PdExpert;
using JalvaRel.Server.Diagnostic.Charts;
using JalvaRel.Server.Diagnostic.MS;
using JalvaRel.Server.Diagnostic.Tools.Properties;
using JalvaRel.Server.DB;
using JalvaRel.Server.Diagnostic.Charts.Objects;
using Microsoft.Win32;
using MySql.Data.MySqlClient;
using Odyssey.Controls.Classes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using netExtensionLib.Xml;
using DistObject = JalvaRel.CommonObjects.DistObject;
using DistSegment = JalvaRel.CommonObjects.DistSegment;
using Extensions = JalvaRel.CommonObjects.Extensions;

namespace JalvaRel.Server.Diagnostic.Tools
{
    public partial class PdBrowser : Window
    {
        /// <summary>
        /// Backing value for IsLocationEnabled; starts true and is copied to the pdLocation button
        /// whenever the property is set.
        /// </summary>
        private bool _isLocationEnabled = true;
        /// <summary>
        /// Device id, type, current time and window options; only the three-argument constructor
        /// supplies it, and ShiftAsync rewrites its Time as the user steps between measurements.
        /// </summary>
        private SignalBrowserContext _context = null;
        /// <summary>
        /// The pulse set currently shown: replaced by a shift or a range load, or extended by a
        /// join when a shift asks to add.
        /// </summary>
        private IPdDevice<IComplexPulse> _pulses = null;
        /// <summary>
        /// Supplies channel names, line info and the plugin that loads device data; Window_Closing
        /// sets it to null, so later loads through it fail.
        /// </summary>
        private PDBrowserContext _sourceData = null;
        /// <summary>
        /// Becomes true once Window_Loaded has run.
        /// </summary>
        private bool _isLoaded = false;
        /// <summary>
        /// Non-null only after a time-range selection; Shift resets it so location work falls back
        /// to the single current measurement.
        /// </summary>
        private PdBrowser.LoadRangeArgs _loadRangeArgs = null;
        /// <summary>
        /// Preferred name for the title; while it is empty NameInTitle falls back to the device
        /// type.
        /// </summary>
        private string _deviceName = string.Empty;

        /// <summary>
        /// Without a context the window stays disabled, and OnSourceInitialized maximizes it
        /// because _context is null.
        /// </summary>
        public PdBrowser()
        {
            // Runs before InitializeComponent so that a reset requested by holding X happens
            // before any control is built.
            ResetSettings();
            this.InitializeComponent();
            this.IsEnabled = false;
        }

        /// <summary>
        /// Runs on a thread-pool task started by the constructor; reads the extension list and,
        /// only when it holds at least one entry, hands it to the UI thread. Any failure is
        /// swallowed, which leaves the extension menu hidden.
        /// </summary>
        private void LoadCustomExtensions()
        {
            try
            {
                var items = CustomExtensionManager.Extensions;

                if (items != null && items.Length > 0)
                {
                    // BeginInvoke is needed because this runs off the UI thread, and menu items
                    // must be created on the dispatcher thread that owns the window.
                    this.Dispatcher.BeginInvoke(new System.Action<ICustmPdExtension[]>(this.SyncCustomExtensions), new object[] { items });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Makes the extension menu visible and adds one item per extension, with the extension in
        /// Tag so CustomExtension_Click can recover it from the sender.
        /// </summary>
        private void SyncCustomExtensions(ICustmPdExtension[] items)
        {
            try
            {
                if (items != null && items.Length > 0)
                {
                    this.extensionMenuItem.Visibility = Visibility.Visible;

                    for (int i = 0; i < items.Length; i++)
                    {
                        var item = new System.Windows.Controls.MenuItem() { Tag = items[i], Header = items[i].Title };

                        item.Click += this.CustomExtension_Click;

                        this.extensionMenuItem.Items.Add(item);
                    }
                }
            }
            catch
            {
            }
        }

        private void CustomExtension_Click(object sender, RoutedEventArgs e)
        {
            // A sender that is not a FrameworkElement throws here; a Tag that is not an extension
            // is simply ignored.
            var item = (sender as FrameworkElement).Tag as ICustmPdExtension;

            if (item != null)
            {
                this.indicator.IsBusy = true;

                // Building the extension context reads the database, so it runs on a pool task
                // while the busy indicator shows.
                Task.Factory.StartNew(this.RunCustomExtensionAsync, item);
            }
        }

        /// <summary>
        /// Builds the extension context off the UI thread from the device found in the root
        /// objects, the adapter connection settings and the expert settings for this device id,
        /// then queues the run on the UI thread. If the device is not found, device.Name throws and
        /// the error ends up in the message box.
        /// </summary>
        private void RunCustomExtensionAsync(object state)
        {
            try
            {
                var extension = state as ICustmPdExtension;

                if (extension != null)
                {
                    var adapter = DataSourceAdapter.Current;
                    IPdExpertResultProvider collector = PdExpertResultProvider.Init();
                    Device device = CommonObjects.Extensions.GetDeviceById(DataSourceAdapter.Current.GetRootObjects(), this._context.DeviceId);
                    var context = new PdExtensionContext()
                    {
                        ChannelNames = this._sourceData?.ChannelNames,
                        DeviceName = device.Name,
                        FullDeviceName = device.FullName,
                        MySqlConnectionString = ((adapter as IAdapterConnection).ConnectionSettings),
                        DeviceId = this._context.DeviceId,
                        PdExpertSettings = collector.GetSettings(this._context.DeviceId),
                        DataSetTime = this._context.Time,
                        DeviceType = this._context.DeviceType
                    };

                    // The extension runs on the UI thread because SyncCustomExtensionRun gives it
                    // this window and the control's pulses, which belong to that thread.
                    this.Dispatcher.BeginInvoke(new Action<ICustmPdExtension, PdExtensionContext>(this.SyncCustomExtensionRun), extension, context);
                }
            }
            catch (Exception exc)
            {
                // Invoke blocks this task until the message box is closed, so the finally block
                // clears the indicator only afterwards.
                this.Dispatcher.Invoke(new Action<Exception>(e =>
                {
                    System.Windows.MessageBox.Show(exc.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
                }), exc);
            }
            finally
            {
                // This request is queued after the one at the SyncCustomExtensionRun call, so at
                // equal priority the dispatcher runs the extension first and only then clears the
                // indicator.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.indicator.IsBusy = false;
                }));
            }
        }

        /// <summary>
        /// Completes the context with values owned by the UI thread (the window itself and the
        /// pdBrowser control's pulses rather than _pulses) and runs the extension; any exception it
        /// throws is shown, not rethrown.
        /// </summary>
        private void SyncCustomExtensionRun(ICustmPdExtension extension, PdExtensionContext context)
        {
            try
            {
                context.Caller = this;
                context.PdDevice = this.pdBrowser.Pulses;
                extension.Run(context);
            }
            catch (System.Exception exc)
            {
                System.Windows.MessageBox.Show(exc.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Setting this enables or disables the location button; if the controls are not built yet,
        /// the value is only stored.
        /// </summary>
        public bool IsLocationEnabled
        {
            get
            {
                return this._isLocationEnabled;
            }
            set
            {
                this._isLocationEnabled = value;

                if (this.pdLocation != null)
                {
                    this.pdLocation.IsEnabled = this._isLocationEnabled;
                }
            }
        }

        /// <summary>
        /// Runs once the window handle exists. A WindowScale sizes the window against the primary
        /// screen; otherwise the window is maximized when there is no context or the context asks
        /// for it.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            if (this._context != null && this._context.WindowScale.HasValue)
            {
                SetScale();
            }
            else if (this._context == null || this._context.IsMaximized)
            {
                this.WindowState = WindowState.Maximized;
            }
        }

        /// <summary>
        /// Holding X while the window is created restores the default settings; a failing keyboard
        /// query is ignored.
        /// </summary>
        private static void ResetSettings()
        {
            try
            {
                if (Keyboard.IsKeyDown(Key.X))
                {
                    Settings.Default.Reset();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stores the inputs, builds the controls, applies the scale and channel options, and shows
        /// the nearby-channels button only when the context lists neighbours. The window is left
        /// disabled and busy until TryShow.
        /// </summary>
        public PdBrowser(IPdDevice<IComplexPulse> pulses, SignalBrowserContext context, PDBrowserContext sourceData)
        {
            ResetSettings();
            this._sourceData = sourceData;
            this._context = context;
            this._pulses = pulses;

            this.InitializeComponent();

            SetScale();

            // A false value leaves the control's own ForceUseEnabledChannels setting untouched.
            if (context.ForceChannelSelection)
            {
                this.pdBrowser.ForceUseEnabledChannels = true;
            }

            // Neighbours must be non-null here, since Count is read without a check.
            if (context.Neighbours.Count > 0)
            {
                this.channelsNearBy.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                this.channelsNearBy.Visibility = System.Windows.Visibility.Collapsed;
            }

            this.pdBrowser.EnabledChannels = this._context.Channels;

            // TryShow later clears both the busy indicator and the disabled state.
            this.indicator.IsBusy = true;
            this.IsEnabled = false;
            Task.Factory.StartNew(LoadCustomExtensions);
        }
        
        /// <summary>
        /// Assigning this does not redraw; the control only sees new pulses through TryShow or
        /// RedrawNewPulse.
        /// </summary>
        public IPdDevice<IComplexPulse> Pulses
        {
            get
            {
                return this._pulses;
            }
            set
            {
                this._pulses = value;
            }
        }

        /// <summary>
        /// get device object
        /// </summary>
        public GeoObject SourceObject { get; set; }

        public PDBrowserContext SourceData
        {
            get
            {
                return _sourceData;
            }

            set
            {
                _sourceData = value;
            }
        }

        /// <summary>
        /// Get distobject for device
        /// </summary>
        /// <returns></returns>
        public List<DistObject> GetDistObjects()
        {
            // No source data gives null line info; callers pass the result straight to
            // AppendPulses.
            if (this._sourceData == null)
            {
                return null;
            }

            return this._sourceData.LineInfo;
        }

        /// <summary>
        /// Does nothing unless the context carries a WindowScale. The state is set to Normal so the
        /// computed size shows instead of a maximized frame; for example, 0.8 on a 1920×1080 screen
        /// gives 1536×864.
        /// </summary>
        private void SetScale()
        {
            if (this._context != null)
            {
                if (this._context.WindowScale.HasValue)
                {
                    this.WindowState = WindowState.Normal;
                    this.Width = System.Windows.SystemParameters.PrimaryScreenWidth * this._context.WindowScale.Value;
                    this.Height = System.Windows.SystemParameters.PrimaryScreenHeight * this._context.WindowScale.Value;
                }
            }
        }

        /// <summary>
        /// The creator calls this after construction, and LoadRangeAcync calls it through the
        /// dispatcher with isCombined true. It enables the window, pushes the pulses with the
        /// context's time, type, id, channel names and line info, and shows the 3D location button
        /// when the plugin allows it.
        /// </summary>
        internal void TryShow(bool isCombined)
        {
            try
            {
                
                SetScale();

                if (!this.IsEnabled)
                {
                    this.IsEnabled = true;
                }

                // An empty dictionary stands in for channel names when there is no source data, so
                // the control always receives a map.
                this.pdBrowser.AppendPulses(this._pulses, this._context.Time, this._context.DeviceType, this._context.DeviceId, this._sourceData == null ? new Dictionary<int, string>() : this._sourceData.ChannelNames, isCombined, false, this.GetDistObjects());
                                
                // Reads SourceData.Plugin directly, so this step needs source data with a plugin;
                // a failure here is reported by the message box below.
                if (this.SourceData.Plugin.Toa3dAllowed)
                {
                    this.location3d.Visibility = Visibility.Visible;
                }
            }
            catch (System.Exception exc)
            {
                System.Windows.MessageBox.Show(exc.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Cleared in finally so the indicator stops even when the push or plugin access
                // throws.
                this.indicator.IsBusy = false;
            }
        }
        
        /// <summary>
        /// Finds the neighbouring save time on a pool thread, moves the context to it, loads that
        /// measurement through the plugin and redraws. A null args or no neighbour ends early, and
        /// finally re-enables the window on every path.
        /// </summary>
        public async Task ShiftAsync(PdBrowser.ShiftArgs args)
        {
            try
            {
                this.IsEnabled = false;

                if (args == null)
                {
                    return;
                }

                // The current context time is the reference point, so repeated shifts walk one
                // stored measurement at a time.
                var time = await Task.Run(() => { return PdBrowser.GetTime(args, this._context.DeviceId, this._context.Time); });

                if (!time.HasValue)
                {
                    return;
                }

                // Time is updated before the load so both LoadDeviceData and the redrawn title use
                // the new measurement; it stays moved even if the load returns null.
                this._context.Time = time.Value;

                var targetPulses = await Task.Run(() => { return this.LoadDeviceData(this._context.DeviceId, this._context.Time); });

                if (targetPulses != null)
                {
                    // The loaded pulses travel in args, and RedrawNewPulse uses args.Add to decide
                    // between replacing and joining.
                    args.Pulses = targetPulses;
                    RedrawNewPulse(args);
                }
            }
            catch (System.Exception exc)
            {
                System.Windows.MessageBox.Show(exc.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                this.IsEnabled = true;
            }
        }

        /// <summary>
        /// Returns the nearest save time of this device strictly after (Right) or before `time`,
        /// looking only at rows with type below 65535, or null when there is none. Example: stored
        /// 10:00, 10:05 and 10:10 with time 10:05 give 10:10 to the right and 10:00 to the left.
        /// </summary>
        public static DateTime? GetTime(PdBrowser.ShiftArgs args, long deviceId, DateTime time)
        {
            using (var connection = new MySqlConnection((DataSourceAdapter.Current as IAdapterConnection).ConnectionSettings))
            {
                connection.Open();

                // Only the comparison sign and the sort direction are spliced in, and both come
                // from fixed literals below; device and time are bound as parameters.
                string query = "select dat_signals.savetime from dat_signals where (dat_signals.id_device=@id_device) and (dat_signals.savetime{0}@savetime) and (dat_signals.type<65535) order by dat_signals.savetime {1} limit 1;";

                if (args.Right)
                {
                    // Ascending order with limit 1 picks the earliest time after the reference.
                    query = string.Format(query, ">", string.Empty);
                }
                else
                {
                    // Descending order with limit 1 picks the latest time before the reference.
                    query = string.Format(query, "<", "desc");
                }

                using (MySqlCommand cmd = new MySqlCommand(query, connection))
                {
                    cmd.Parameters.AddWithValue("@id_device", deviceId);
                    cmd.Parameters.AddWithValue("@savetime", time);

                    object pulseTime = cmd.ExecuteScalar();

                    // ExecuteScalar gives null when no row matches and DBNull for a NULL column,
                    // so both mean there is no neighbour.
                    if (pulseTime != null && pulseTime != DBNull.Value)
                    {
                        return Convert.ToDateTime(pulseTime);
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Delegates to the source data's plugin; it needs _sourceData and its Plugin, which
        /// Window_Closing sets to null.
        /// </summary>
        private IPdDevice<IComplexPulse> LoadDeviceData(long deviceId, DateTime savetime)
        {
            return this._sourceData.Plugin.LoadDeviceData(deviceId, savetime);
        }

        /// <summary>
        /// When Add is set and pulses already exist, the new pulses are joined into the current
        /// collection, but only if it is a PdChannelCollection; otherwise they replace it. Either
        /// way the control is refreshed with isCombined false and the title shows the new time.
        /// </summary>
        private void RedrawNewPulse(object state)
        {
            try
            {
                var args = state as PdBrowser.ShiftArgs;

                if (args != null)
                {
                    if (args.Add && this._pulses != null)
                    {
                        var source = this._pulses as PdChannelCollection<IComplexPulse>;

                        if (source != null)
                        {
                            source.Join(args.Pulses, false,true);
                        }
                    }
                    else
                    {
                        this._pulses = args.Pulses;
                    }
                    this.pdBrowser.AppendPulses(this._pulses, this._context.Time, this._context.DeviceType, this._context.DeviceId, this._sourceData == null ? new Dictionary<int, string>() : this._sourceData.ChannelNames, false, false, this.GetDistObjects());
                    // Example title: the MeasureFrom resource, the context time, then NameInTitle
                    // in brackets.
                    this.Title = $"{Properties.Resources.MeasureFrom} {this._context.Time} ({this.NameInTitle})";
                }
            }
            catch (System.Exception exc)
            {
                System.Windows.MessageBox.Show(exc.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                this.indicator.IsBusy = false;
                this.IsEnabled = true;
            }
        }

        /// <summary>
        /// Entry point for the arrow buttons: the range selection is dropped first, so after a
        /// shift the window again holds a single measurement.
        /// </summary>
        public async Task Shift(bool right, bool add)
        {
            try
            {
                this._loadRangeArgs = null;
                this.selector.UnsetAll();
                await this.ShiftAsync(new PdBrowser.ShiftArgs() { Right = right, Add = add });
            }
            catch (System.Exception exc)
            {
                System.Windows.MessageBox.Show(exc.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Releases the plugin and source data, disposes the control and saves the settings; errors
        /// are swallowed so that closing cannot be blocked.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                if (this._sourceData != null)
                {
                    this._sourceData.Plugin = null;
                    this._sourceData = null;
                }

                this.pdBrowser.Dispose();
                Settings.Default.Save();
            }
            catch
            {
            }
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Sets the skin and marks the window as loaded.
            SkinManager.SkinId = SkinId.OfficeSilver;
            this._isLoaded = true;
        }

        /// <summary>
        /// Exact, case-sensitive match on one device type string; any other value, including null,
        /// gives false.
        /// </summary>
        private static bool SetupNeeded(string deviceType)
        {
            if (deviceType == "TDMM4PDv2")
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the distinct save times of one device within the inclusive bounds, with type
        /// below 65535, in no guaranteed order; LocationAsync uses it to collect range times for
        /// each device.
        /// </summary>
        private static List<DateTime> GetTimeRange(long deviceId, DateTime min, DateTime max)
        {
            using (var connection = new MySqlConnection((DataSourceAdapter.Current as IAdapterConnection).ConnectionSettings))
            {
                connection.Open();

                using (MySqlCommand cmd = new MySqlCommand("SELECT DISTINCT savetime FROM dat_signals WHERE(id_device = @deviceId) AND(type < 65535) AND(savetime >= @min) AND(savetime <= @max)", connection))
                {
                    List<DateTime> result = new List<DateTime>();

                    cmd.Parameters.AddWithValue("@deviceId", deviceId);
                    cmd.Parameters.AddWithValue("@min", min);
                    cmd.Parameters.AddWithValue("@max", max);

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            result.Add(reader.GetDateTime("savetime"));
                        }
                    }

                    return result;
                }
            }
        }

        /// <summary>
        /// Prefers _deviceName; otherwise gives the context's device type, or null when there is no
        /// context.
        /// </summary>
        public string NameInTitle
        {
            get
            {
                if (!string.IsNullOrEmpty(this._deviceName))
                {
                    return this._deviceName;
                }

                return this._context?.DeviceType;
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the window and marks the key handled so it goes no further.
            if (e.Key == Key.Escape)
            {
                this.Close();

                e.Handled = true;
            }
        }

        /// <summary>
        /// Saves the settings, then forces a collection on a pool thread so the UI thread does not
        /// wait for finalizers.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            Settings.Default.Save();

            Task.Factory.StartNew(() =>
            {
                Collect();
            });
        }

        private static void Collect()
        {
            try
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Gives the owner full opacity, re-enables it and focuses it; with no owner the resulting
        /// exception is shown in a message box.
        /// </summary>
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                this.Owner.Opacity = 1;
                this.Owner.IsEnabled = true;
                this.Owner.Focus();
            }
            catch (System.Exception exc)
            {
                System.Windows.MessageBox.Show(exc.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void left_Click(object sender, RoutedEventArgs e)
        {
            await this.Shift(false, false);
        }

        private async void right_Click(object sender, RoutedEventArgs e)
        {
            await this.Shift(true, false);
        }

        /// <summary>
        /// Turns the selector's choice into a window around the current time, then loads that range
        /// on a pool thread. LastDay covers the four hours up to the current time; LastMonth,
        /// LastWeek and LastYear cover 1, 7 and 30 days and end one minute after it. Example: 12:00
        /// with LastWeek gives 12:00 seven days earlier to 12:01.
        /// </summary>
        private void selector_RefreshNeeded(object sender, EventArgs e)
        {
            this.indicator.IsBusy = true;

            this._loadRangeArgs = new LoadRangeArgs();

            switch (this.selector.TimeSelectionType)
            {
                case JalvaRel.CommonControlos.TimeSelectionType.LastDay:
                    this._loadRangeArgs.From = this._context.Time.Subtract(TimeSpan.FromHours(4));
                    this._loadRangeArgs.To = this._context.Time;
                    break;
                case JalvaRel.CommonControlos.TimeSelectionType.LastMonth:
                    this._loadRangeArgs.From = this._context.Time.Subtract(TimeSpan.FromDays(1));
                    this._loadRangeArgs.To = this._context.Time.AddMinutes(1);
                    break;
                case JalvaRel.CommonControlos.TimeSelectionType.LastWeek:
                    this._loadRangeArgs.From = this._context.Time.Subtract(TimeSpan.FromDays(7));
                    this._loadRangeArgs.To = this._context.Time.AddMinutes(1);
                    break;
                case JalvaRel.CommonControlos.TimeSelectionType.LastYear:
                    this._loadRangeArgs.From = this._context.Time.Subtract(TimeSpan.FromDays(30));
                    this._loadRangeArgs.To = this._context.Time.AddMinutes(1);
                    break;
                default:
                    {
                        // Any other selection uses the selector's own Start and End and sets
                        // NotIntersect.
                        this._loadRangeArgs.NotIntersect = true;
                        this._loadRangeArgs.From = this.selector.Start;
                        this._loadRangeArgs.To = this.selector.End;
                        break;
                    }
            }

            // The args object is passed as task state, and the same instance stays in
            // _loadRangeArgs for LocationAsync.
            Task.Factory.StartNew((object s) => { this.LoadRangeAcync(s); }, this._loadRangeArgs);
        }

        /// <summary>
        /// Reads the device's distinct save times in the inclusive range in ascending order, loads
        /// each one through the plugin and merges them into one collection. A failed load for one
        /// time is skipped. If anything loaded, the merged set becomes _pulses and TryShow(true) is
        /// queued on the UI thread, and the indicator is cleared in every case.
        /// </summary>
        private void LoadRangeAcync(object state)
        {
            try
            {
                var argsr = state as LoadRangeArgs;

                if (argsr != null)
                {
                    PdChannelCollection<IComplexPulse> pd = null;

                    if (SetupNeeded(this._context.DeviceType))
                    {
                        byte[] setupRaw = DataSourceAdapter.Current.GetRawDataItem(this._context.DeviceId, DateTime.Now).Where(b => b.Type >= 65535).Select(b => b.Data).FirstOrDefault();
                    }

                    List<DateTime> times = new List<DateTime>();

                    using (var connection = new MySqlConnection((DataSourceAdapter.Current as IAdapterConnection).ConnectionSettings))
                    {
                        connection.Open();

                        using (MySqlCommand cmd = new MySqlCommand("select distinct savetime from dat_signals where (dat_signals.id_device=@id_device) and savetime>=@from and savetime<=@to and  (dat_signals.type<65535) order by savetime", connection))
                        {
                            cmd.Parameters.AddWithValue("@id_device", this._context.DeviceId);
                            cmd.Parameters.AddWithValue("@from", argsr.From);
                            cmd.Parameters.AddWithValue("@to", argsr.To);

                            using (var reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    times.Add(reader.GetDateTime(0));
                                }
                            }
                        }
                    }

                    foreach (var time in times)
                    {
                        try
                        {
                            var temp = this._sourceData.Plugin.LoadDeviceData(this._context.DeviceId, time);

                            // The first loaded set that is a PdChannelCollection becomes the base;
                            // loads of any other type leave pd null, so the next time is tried as
                            // the base.
                            if (pd == null)
                            {
                                pd = temp as PdChannelCollection<IComplexPulse>;
                            }

                            // The identity check keeps the base from being joined into itself on
                            // the iteration that chose it.
                            if (pd != null && pd != temp)
                            {
                                pd.Join(temp,false,true);
                            }
                        }
                        catch
                        {
                        }
                    }

                    if (pd != null)
                    {
                        // Assigned on this pool thread; TryShow reads it later on the UI thread
                        // through the queued call.
                        this._pulses = pd;

                        this.Dispatcher.BeginInvoke(new System.Action(() => { this.TryShow(true); }));
                    }
                }
            }
            catch (System.Exception exc)
            {
                System.Windows.MessageBox.Show(exc.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.indicator.IsBusy = false;
                }));
            }
        }

        /// <summary>
        /// Asks for a source and a target device channel in a dialog; cancelling ends here,
        /// otherwise the choices go as one tuple to LocationAsync on a pool thread.
        /// </summary>
        private void pdLocation_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this._context != null)
                {
                    var window = new ChannelSelectLocation(this._context.DeviceId, this._context.Time) { Owner = this, Title = Properties.Resources.PdLocation };

                    if (!window.ShowDialog().GetValueOrDefault())
                    {
                        return;
                    }

                    this.indicator.IsBusy = true;

                    Task.Factory.StartNew(this.LocationAsync, new Tuple<bool, DeviceLocationInfo, DeviceLocationInfo, List<JalvaRel.CommonObjects.DistObject>>(window.Multiple, window.SourceDevice, window.TargetDevice, window.DistObjects));
                }
            }
            catch (System.Exception exc)
            {
                System.Windows.MessageBox.Show(exc.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Collects pulse groups for the selected source and target channels, at the current time
        /// or over the selected range. It then fills the shared GisLocationWindowTools settings,
        /// either from a line object holding both channels or in relative mode, and opens the
        /// location window on the UI thread.
        /// </summary>
        private void LocationAsync(object state)
        {
            try
            {
                var useAll = state as Tuple<bool, DeviceLocationInfo, DeviceLocationInfo, List<JalvaRel.CommonObjects.DistObject>>;

                // Returns when there are neither shown pulses nor a range to draw from.
                if (this._pulses == null && this._loadRangeArgs == null)
                {
                    return;
                }

                PulseGroup source = new PulseGroup();
                PulseGroup target = new PulseGroup();
                DeviceLocationInfo sourceDevice = useAll.Item2;
                DeviceLocationInfo targetDevice = useAll.Item3;
                List<JalvaRel.CommonObjects.DistObject> distObjects = useAll.Item4;
                // Only the first selected channel of each device is used; if either side has none,
                // nothing is located.
                var sourceChannel = sourceDevice.Channels.FirstOrDefault(c => c.IsSelected);
                var targetChannel = targetDevice.Channels.FirstOrDefault(c => c.IsSelected);

                if (sourceChannel == null || targetChannel == null)
                {
                    return;
                }

                IPdDevice<IComplexPulse> pulsesS = this._pulses;

                // After a range load _pulses holds the merged collection, so the source's single
                // measurement at the current time is loaded again.
                if (this._loadRangeArgs != null)
                {
                    pulsesS = this.LoadDeviceData(sourceDevice.SourceDevice.Id, this._context.Time);
                }
                
                var pulsesSr = pulsesS;
                var pulsesT = pulsesS;

                // When both channels are on one device, one collection serves both sides.
                if (sourceDevice.SourceDevice.Id != targetDevice.SourceDevice.Id)
                {
                    pulsesT = LoadDeviceData(targetDevice.SourceDevice.Id, this._context.Time);
                }

                if (pulsesSr == null || pulsesT == null)
                {
                    return;
                }

                // Both pulse sets must share a sync type; otherwise the error surfaces in the
                // message box below.
                if (pulsesSr.SyncType != pulsesT.SyncType)
                {
                    throw new Exception(Properties.Resources.WrongSyncType);
                }

                // Channels are matched by pulse Number against the selected channel's Index, and
                // each group receives the current time first.
                source.Add(pulsesSr.FirstOrDefault(i => i.Number == sourceChannel.Index), this._context.Time);
                target.Add(pulsesT.FirstOrDefault(i => i.Number == targetChannel.Index), this._context.Time);

                if (this._loadRangeArgs != null)
                {
                    // The current time is excluded because it is already in both groups; for two
                    // devices only shared times are kept. Example: source 10:00, 10:05, 10:10,
                    // target 10:05, 10:10, current 10:05 leaves only 10:10.
                    var times = GetTimeRange(sourceDevice.SourceDevice.Id, this._loadRangeArgs.From, this._loadRangeArgs.To).Where(t => t != this._context.Time);

                    if (sourceDevice.SourceDevice.Id != targetDevice.SourceDevice.Id)
                    {
                        times = times.Intersect(GetTimeRange(targetDevice.SourceDevice.Id, this._loadRangeArgs.From, this._loadRangeArgs.To).Where(t => t != this._context.Time));
                    }

                    foreach (var time in times)
                    {
                        var psSR = this.LoadDeviceData(sourceDevice.SourceDevice.Id, time);
                        var psT = psSR;

                        if (sourceDevice.SourceDevice.Id != targetDevice.SourceDevice.Id)
                        {
                            psT = this.LoadDeviceData(targetDevice.SourceDevice.Id, time);
                        }

                        source.Add(psSR.FirstOrDefault(i => i.Number == sourceChannel.Index), time);
                        target.Add(psT.FirstOrDefault(i => i.Number == targetChannel.Index), time);
                    }
                }

                // Either group being empty ends the run without opening a window.
                if (source.Items.Count == 0 || target.Items.Count == 0)
                {
                    return;
                }

                bool findDist = false;
                // Settings is shared state that persists between runs, so offsets and modes are
                // reset before each location.
                GisLocationWindowTools.Settings.OffsetInM = true;
                GisLocationWindowTools.Settings.Offset0Meters = 0;
                GisLocationWindowTools.Settings.Offset1Meters = 0;
                GisLocationWindowTools.Settings.AutomaticFiltration = true;
                JalvaRel.CommonObjects.DistObject locationDistObject = null;

                if (distObjects != null && distObjects.Count > 0)
                {
                    // Picks the first line object whose segments include both the source device
                    // and channel and the target device and channel.
                    locationDistObject = distObjects
                    .FirstOrDefault(o => o.Segments
                     .Any(s =>
                        s.Channel == sourceChannel.Index && s.DeviceId == sourceDevice.SourceDevice.Id)
                     && o.Segments
                     .Any(s => s.Channel == targetChannel.Index && s.DeviceId == targetDevice.SourceDevice.Id)
                 );

                    if (locationDistObject != null)
                    {
                        findDist = true;
                        // With a matching line object the distance between the two points is
                        // absolute, and the speed factor comes from the segments through
                        // VopSelector, using an existing factor when GetFactorOrCreate finds one.
                        var dist = locationDistObject.GetDistance(sourceDevice.SourceDevice.Id, sourceChannel.Index, targetDevice.SourceDevice.Id, targetChannel.Index);
                        GisLocationWindowTools.Settings.IsAbsolute = true;
                        GisLocationWindowTools.Settings.Distance = dist;
                        //search existing vop
                        var factor = GisLocationWindowTools.GetFactorOrCreate(locationDistObject.GetVop(sourceDevice.SourceDevice.Id, sourceChannel.Index, targetDevice.SourceDevice.Id, targetChannel.Index, VopSelector));

                        if (factor != null)
                        {
                            GisLocationWindowTools.Settings.ShortFactor = factor;
                        }
                    }
                }

                if (!findDist)
                {
                    // Without a line object the location is relative, with factory speed factors
                    // when they are initialized and cable offsets from TryResolveOffset.
                    GisLocationWindowTools.Settings.IsRelative = true;

                    if (ServerVariables.Factory.WasInitialized)
                    {
                        GisLocationWindowTools.Settings.ShortFactor = new ScaleFactor("~", ServerVariables.Factory.VopGIS);
                        GisLocationWindowTools.Settings.ShortFactorSensor = new ScaleFactor("~", ServerVariables.Factory.VopCable);
                    }

                    this.TryResolveOffset(sourceDevice, targetDevice);
                }

                // The groups, channels and line object are passed as delegate arguments so the
                // dialog is built on the UI thread from values captured here.
                this.Dispatcher.BeginInvoke(new Action<PulseGroup, PulseGroup, DeviceLocationChannel, DeviceLocationChannel, JalvaRel.CommonObjects.DistObject>((PulseGroup s0, PulseGroup s1, DeviceLocationChannel sc, DeviceLocationChannel tc, JalvaRel.CommonObjects.DistObject l) =>
                {
                    try
                    {
                        // Cleared before ShowDialog because the dialog blocks until it is closed.
                        this.indicator.IsBusy = false;
                        string locationWindowTitle = Properties.Resources.PdLocation;

                        if (l != null)
                        {
                            locationWindowTitle += $" ({l.Name})";
                        }

                        GISLocationWindow window = new GISLocationWindow(s0, s1, GisLocationWindowTools.Settings, JalvaRel.Data.InterdeviceSync.Marker, sc.Name, tc.Name, GisLocationWindowTools.FactorList) { Title = locationWindowTitle, Owner = this };

                        window.ShowDialog();

                        // The speed factors left in place after the dialog becomes the new VOP and
                        // VOP_Cable defaults, and both settings stores are saved.
                        if (GisLocationWindowTools.Settings.ShortFactor != null)
                        {
                            Settings.Default.VOP = GisLocationWindowTools.Settings.ShortFactor.Value;
                        }

                        if (GisLocationWindowTools.Settings.ShortFactorSensor != null)
                        {
                            Settings.Default.VOP_Cable = GisLocationWindowTools.Settings.ShortFactorSensor.Value;
                        }

                        Settings.Default.Save();
                        GisLocationWindowTools.Save();
                    }
                    catch (System.Exception exc)
                    {
                        System.Windows.MessageBox.Show(exc.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }), source, target, sourceChannel, targetChannel, locationDistObject);
            }
            catch (Exception exc)
            {
                // Invoke holds this task until the error has been shown, before finally queues the
                // indicator reset.
                this.Dispatcher.Invoke(new Action<System.Exception>(error =>
                {
                    System.Windows.MessageBox.Show(error.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                }), exc);
            }
            finally
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.indicator.IsBusy = false;
                }));
            }
        }

        /// <summary>
        /// Reads the speed value from a segment's XML settings; any read or parse failure returns
        /// the fixed value 1.89.
        /// </summary>
        private static double VopSelector(DistSegment segment)
        {
            try
            {
                return CableTemperatureSettings.FromXml(segment.Settings).Vop;
            }
            catch
            {
                return 1.89;
            }
        }

        /// <summary>
        /// Looks up stored cable lengths by each device's unique number and the Index of its
        /// selected channel, putting the source length in Offset0Meters and the target length in
        /// Offset1Meters. A missing entry leaves the zero set earlier, and errors are ignored.
        /// </summary>
        private void TryResolveOffset(DeviceLocationInfo sourceDevice, DeviceLocationInfo targetDevice)
        {
            try
            {
                ConcurrentBag<GisLocationWindowTools.ChannelCableLenght> lenghts;

                if (GisLocationWindowTools.DeviceCableLenghts.TryGetValue(sourceDevice.SourceDevice.DeviceUniqueNumber, out lenghts))
                {
                    var channel = sourceDevice.Channels.FirstOrDefault(c => c.IsSelected);
                    var lenght = lenghts.FirstOrDefault(l => l.Channel == channel.Index);

                    if (lenght != null)
                    {
                        GisLocationWindowTools.Settings.Offset0Meters = lenght.Lenght;
                    }
                }

                if (GisLocationWindowTools.DeviceCableLenghts.TryGetValue(targetDevice.SourceDevice.DeviceUniqueNumber, out lenghts))
                {
                    var channel = targetDevice.Channels.FirstOrDefault(c => c.IsSelected);
                    var lenght = lenghts.FirstOrDefault(l => l.Channel == channel.Index);

                    if (lenght != null)
                    {
                        GisLocationWindowTools.Settings.Offset1Meters = lenght.Lenght;
                    }
                }
            }
            catch
            {
            }
        }

        private void exportMs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The default file name is the current time's tick count plus the .ms extension.
                SaveFileDialog sfd = new SaveFileDialog() { DefaultExt = ".ms", FileName = $"{this._context.Time.Ticks}.ms", Filter = "Single measure (.ms)|*.ms" };

                if (sfd.ShowDialog().GetValueOrDefault())
                {
                    DeviceMeasurement measurments = new DeviceMeasurement()
                    {
                        DeviceType = this._context.DeviceType,
                        Time = this._context.Time
                    };

                    // Fetches every raw item for this device and time, in RawDataMode.All.
                    var raw = DataSourceAdapter.Current.GetRawDataItem(this._context.DeviceId, this._context.Time, true, JalvaRel.CommonObjects.RawDataMode.All);

                    foreach (var item in raw)
                    {
                        if (item.Data != null)
                        {
                            switch (this._context.DeviceType)
                            {
                                case "MDR":
                                case "CDR":
                                case "GIS-DM":
                                // For these four device types, type 3 items are split into
                                // separate blocks; all other items and types fall through and are
                                // stored whole.
                                case "PDAnalyzer":
                                    {
                                        if (item.Type == 3 && item.Data != null)
                                        {
                                            var blocks = BlockCompressor.GetBlocks(item.Data);

                                            foreach (var block in blocks)
                                            {
                                                // Blocks longer than 1024 bytes are compressed and
                                                // marked archived; a block of exactly 1024 bytes is
                                                // stored as is.
                                                bool compress = block.Data.Length > 1024;

                                                measurments.Blocks.Add(new DeviceMeasurement.Block() { Data = compress ? DataSourceAdapter.Current.Compress(block.Data) : block.Data, IsArchived = compress, Type = block.Type });
                                            }

                                            // continue skips the whole-item add below so split
                                            // data is not stored twice.
                                            continue;
                                        }

                                        break;
                                    }
                            }

                            // Same size rule as for split blocks: strictly more than 1024 bytes
                            // means compressed and flagged IsArchived.
                            bool compressf = item.Data.Length > 1024;

                            measurments.Blocks.Add(new DeviceMeasurement.Block() { Data = compressf ? DataSourceAdapter.Current.Compress(item.Data) : item.Data, IsArchived = compressf, Type = item.Type });
                        }
                    }

                    measurments.FileSerializeAs(sfd.FileName);
                }
            }
            catch (Exception exc)
            {
                System.Windows.MessageBox.Show(exc.Message, Properties.Resources.ExportException, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void channelsNearBy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The nearby-channels window gets the source data and this window, and opens
                // modally.
                PDNearByWindow window = new PDNearByWindow(this._sourceData, this) { Owner = this };

                window.ShowDialog();
            }
            catch (Exception exc)
            {
                System.Windows.MessageBox.Show(exc.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reads the 3D sensor settings stored under a fixed key for SourceObject on a pool thread,
        /// parses them when present (otherwise null), and opens the 3D window with the current
        /// pulses and a save callback. SourceObject must be set beforehand.
        /// </summary>
        private async void location3d_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var sensorPackSetting = await Task.Run(() => { return DataSourceAdapter.Current.GetObjectSettingByKey(this.SourceObject.Id, "3D_LOCATION_SETTINGS_MOTOR"); });
                PDSensorPack sensorPack = null;

                if (sensorPackSetting != null)
                {
                    sensorPack = PDSensorPack.FromXml(sensorPackSetting);
                }

                TOA3DWindow window = new TOA3DWindow(this.Pulses, sensorPack, this.LocationSettingsSaveHandler, null) { Owner = this };

                window.ShowDialog();
            }
            catch (System.Exception exc)
            {
                System.Windows.MessageBox.Show(exc.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes the sensor pack back as XML under the same key that location3d_Click reads;
        /// errors are shown rather than rethrown.
        /// </summary>
        private async Task LocationSettingsSaveHandler(PDSensorPack sensorPack)
        {
            try
            {
                await Task.Run(() =>
                {
                    DataSourceAdapter.Current.SetObjectSetting(this.SourceObject.Id, "3D_LOCATION_SETTINGS_MOTOR", sensorPack.ToXml());
                });
            }
            catch (System.Exception exc)
            {
                System.Windows.MessageBox.Show(exc.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Right picks the direction of the shift, Add picks joining over replacing, and ShiftAsync
        /// fills Pulses with the loaded measurement.
        /// </summary>
        public class ShiftArgs
        {
            public bool Right { get; set; }

            public bool Add { get; set; }

            public IPdDevice<IComplexPulse> Pulses { get; set; }
        }

        /// <summary>
        /// Inclusive time bounds shared by the range load and by the range part of LocationAsync.
        /// </summary>
        private class LoadRangeArgs
        {
            public IPdDevice<IComplexPulse> Pulses { get; set; }

            public DateTime From { get; set; }

            public DateTime To { get; set; }

            /// <summary>
            /// Not intersect current time
            /// </summary>
            public bool NotIntersect { get; set; }
        }
    }
}
