/*
 * Shows pulse data for one device together with its neighbours at the same moment. Loading runs
 * asynchronously. It fetches the main device's channel collection off the UI thread, then each
 * neighbour's, merging neighbour channels into that collection under new numbers.
 * _channelDeviceMapping records which device and original channel each displayed number belongs
 * to. The location button uses this mapping to turn two selected channels back into device/channel
 * pairs for the launcher, and the left/right buttons shift the browser in time and reload.
 */
namespace JalvaRel.Server.Diagnostic.Tools
{
    using JalvaRel.CommonObjects;
    using JalvaRel.CommonObjects.Selectors;
    using JalvaRel.Data;
    using JalvaRel.Server.Diagnostic.Charts;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Input;

    /// <summary>
    /// Interaction logic for PDNearByWindow.xaml
    /// </summary>
    public partial class PDNearByWindow : Window
    {
        /// <summary>
        /// Context.Context describes the main device, including its neighbours and selected
        /// channels, and Context.Plugin loads the pulse data.
        /// </summary>
        private PDBrowserContext Context { get; }
        /// <summary>
        /// Key is a channel number as displayed; value is the owning device id and that device's
        /// own channel number. It is rebuilt on every load.
        /// </summary>
        private readonly Dictionary<int, KeyValuePair<long, int>> _channelDeviceMapping = new Dictionary<int, KeyValuePair<long, int>>();

        public PDNearByWindow(PDBrowserContext context, PdBrowser browser)
        {
            Browser = browser;
            Context = context;
            this.InitializeComponent();
            this.Width = SystemParameters.PrimaryScreenWidth * 0.95;
            this.Height = SystemParameters.PrimaryScreenHeight * 0.95;
            // Not awaited: the constructor returns once loading reaches its first await, and the
            // rest continues on the UI thread later.
            this.Startup();
            // Without a location launcher, the location button is hidden.
            if (PDLocationLauncher.CurrentLauncger == null)
            {
                this.pdLocation.Visibility = Visibility.Collapsed;
            }
        }

        public PdBrowser Browser { get; }

        public async void Startup()
        {
            await this.StartLoadingAsync();
        }

        private async Task StartLoadingAsync()
        {
            try
            {
                this.indicator.IsBusy = true;
                // Example: main device "B" with neighbours "A" and "B" gives the title list "A,
                // B".
                var devices = string.Join(", ", new[] { this.Context.Context.DeviceName }.Concat(this.Context.Context.Neighbours.Select(n => n.DeviceName)).Distinct().OrderBy(n => n));
                this.Title = string.Format("{0} {1} ({2})", JalvaRel.Server.Diagnostic.Tools.Properties.Resources.MeasureFrom, this.Context.Context.Time, devices);
                this._channelDeviceMapping.Clear();
                // Neighbours are set to the main device's time before their data is loaded.
                foreach (var n in this.Context.Context.Neighbours)
                {
                    n.Time = this.Context.Context.Time;
                }

                // Data is loaded on the thread pool; the code after the await continues on the UI
                // context.
                var data = await Task.Run(() =>
                {
                    return this.Context.Plugin.GetPdDevice(this.Context.Context);
                });
                // Any other result, null included, skips the display, and the previous pulses stay
                // in the browser.
                var collection = data as PdChannelCollection<IComplexPulse>;
                if (collection != null)
                {
                    // A channel counts as enabled if it is enabled among the values or in the
                    // matrix.
                    IEnumerable<int> internalEnabled = collection.Values.Where(v => v.IsEnabled).Select(v => v.Number);
                    if(collection.Matrix != null)
                    {
                        internalEnabled = internalEnabled.Concat(collection.Matrix.Where(i => i.IsEnabled).Select(i => i.Channel));
                    }

                    var ie = internalEnabled.Distinct().ToArray();
                    var sourceChannelNames = new Dictionary<int, string>();
                    // Only names of enabled channels are kept, then prefixed with the device name;
                    // for example, "Ch1" becomes "Dev/Ch1".
                    foreach (var item in BasePDProwserPlugin.GetChannelNames(this.Context.Context))
                    {
                        if (ie.Contains(item.Key))
                        {
                            sourceChannelNames.Add(item.Key, item.Value);
                        }
                    }

                    if (sourceChannelNames != null)
                    {
                        foreach (var c in sourceChannelNames.ToArray())
                        {
                            sourceChannelNames[c.Key] = this.Context.Context.DeviceName + "/" + c.Value;
                        }
                    }

                    var displayChannels = new List<uint>();
                    if (this.Context.Context.Channels != null)
                    {
                        displayChannels.AddRange(this.Context.Context.Channels);
                    }

                    // The main device's channels map to themselves. Dictionary.Add throws on a
                    // duplicate number, and that exception lands in the catch below.
                    foreach (var v in collection)
                    {
                        this._channelDeviceMapping.Add(v.Number, new KeyValuePair<long, int>(this.Context.Context.DeviceId, v.Number));
                    }

                    foreach (var n in this.Context.Context.Neighbours)
                    {
                        var pqdData = await Task.Run(() =>
                        {
                            return this.Context.Plugin.GetPdDevice(n);
                        });
                        if (pqdData != null)
                        {
                            var nn = await Task.Run(() =>
                            {
                                return BasePDProwserPlugin.GetChannelNames(n);
                            });
                            // As used here, each returned pair holds a neighbour channel in Key
                            // and its number in the merged collection in Value.
                            foreach (var v in collection.Append(pqdData))
                            {
                                this._channelDeviceMapping.Add(v.Value, new KeyValuePair<long, int>(n.DeviceId, v.Key));
                                if (nn.TryGetValue(v.Key, out string nname))
                                {
                                    // On a name collision, the name added first is kept.
                                    if(!sourceChannelNames.ContainsKey(v.Value))
                                    sourceChannelNames.Add(v.Value, n.DeviceName + "/" + nname);
                                }

                                // A neighbour channel is shown only if it was selected in that
                                // neighbour's own context.
                                if (n.Channels != null && n.Channels.Contains((uint)v.Key))
                                {
                                    displayChannels.Add((uint)v.Value);
                                }
                            }
                        }
                    }

                    this.pdBrowser.EnabledChannels = displayChannels.ToArray();
                    // Makes the browser show only the collected display channels.
                    this.pdBrowser.ForceUseEnabledChannels = true;
                    
                    this.pdBrowser.AppendPulses(collection, this.Context.Context.Time, this.Context.Context.DeviceType, this.Context.Context.DeviceId, sourceChannelNames, false, false, null, false);
                }

                return;
            }
            catch (Exception err)
            {
                this.Dispatcher.Invoke(new Action<Exception>(error =>
                {
                    MessageBox.Show(error.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
                }), err);
                return;
            }
            finally
            {
                // Clears the busy indicator after success, error or skipped display alike.
                this.indicator.IsBusy = false;
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Releases the browser's resources when the window closes.
            this.pdBrowser.Dispose();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
        }

        private void pdLocation_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Exactly two selected channels are needed: the first becomes the source and the
                // second the target.
                var channels = this.pdBrowser.GetSelectedPrprd().ToArray();
                if (channels.Length != 2)
                {
                    MessageBox.Show(JalvaRel.Server.Diagnostic.Tools.Properties.Resources.UseRightClockForChannelSelection, this.Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                // Displayed numbers are mapped back to their device and channel; a number missing
                // from the mapping throws and is reported below.
                var context = new PDLocationLauncherContext { 
                    Owner = this, Time = this.Context.Context.Time, 
                    SourceDeviceId = this._channelDeviceMapping[channels[0].SourceChannel.Number].Key,
                    SourceDeviceChannel = (uint)this._channelDeviceMapping[channels[0].SourceChannel.Number].Value,
                    TargetDeviceId = this._channelDeviceMapping[channels[1].SourceChannel.Number].Key,
                    TargetDeviceChannel = (uint)this._channelDeviceMapping[channels[1].SourceChannel.Number].Value,
                };

                // The launcher runs on the thread pool with the context passed as state;
                // StartLocation clears the busy flag when it finishes.
                Task.Factory.StartNew(this.StartLocation, context);
                this.indicator.IsBusy = true;
            }
            catch (Exception err)
            {
                MessageBox.Show(err.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs off the UI thread, so the error box and the busy-flag reset go through the
        /// Dispatcher.
        /// </summary>
        private void StartLocation(object state)
        {
            try
            {
                if (state is PDLocationLauncherContext context)
                {
                    PDLocationLauncher.CurrentLauncger.Show(context);
                }
            }
            catch (Exception err)
            {
                this.Dispatcher.Invoke(new Action<Exception>(error =>
                {
                    MessageBox.Show(error.Message, this.Title, MessageBoxButton.OK, MessageBoxImage.Error);
                }), err);
            }
            finally
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.indicator.IsBusy = false;
                }));
            }
        }

        private async void left_Click(object sender, RoutedEventArgs e)
        {
            // Set busy first; StartLoadingAsync clears it once the reload ends.
            this.indicator.IsBusy = true;
            await this.Browser.Shift(false, false);
            await this.StartLoadingAsync();
        }

        private async void right_Click(object sender, RoutedEventArgs e)
        {
            this.indicator.IsBusy = true;
            // Same as the left button, but passes true as the first argument of Shift.
            await this.Browser.Shift(true, false);
            await this.StartLoadingAsync();
        }
    }
}
