/*
 * Shows an acoustic device's signal data in a window sized to 90% of the primary screen and titled
 * with the device name and time. The constructor starts StartLoad on a background task. StartLoad
 * reads the device's raw data for that time and, only when a header item exists, loads channel
 * names and posts Sync to the UI thread. Sync hands the names and the Data object to controlGroup,
 * and closing the window disposes controlGroup.
 */
using JalvaRel.CommonInterfaces;
using JalvaRel.CommonObjects;
using JalvaRel.Data;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace JalvaRel.Server.Diagnostic.Tools
{
    /// <summary>
    /// Логика взаимодействия для LM6SignalBrowser.xaml
    /// </summary>
    public partial class LM6SignalBrowser : Window
    {
        private readonly string _deviceType;
        /// <summary>
        /// Device identity and measurement time, used by the background load, the channel-name
        /// query and the title lookup.
        /// </summary>
        private readonly long _deviceId;
        private readonly DateTime _time;

        public LM6SignalBrowser(long deviceId, DateTime time, string deviceType, AcousticDevice data)
        {
            _deviceType = deviceType;
            _deviceId = deviceId;
            _time = time;
            InitializeComponent();
            Task.Factory.StartNew(StartLoad);
            // Calculate window sizes
            this.Width = SystemParameters.PrimaryScreenWidth * 0.9;
            this.Height = SystemParameters.PrimaryScreenHeight * 0.9;
            Data = data;
            // Title lookup: a null root object list or an unknown device id leaves the default
            // title, and any exception is ignored.
            try
            {
                var objs = DataSourceAdapter.Current.GetRootObjects();
                if (objs == null) return;
                var dev = objs.GetDeviceById(_deviceId);
                if (dev == null) return;
                Title = $"{dev.Name} <{time}>";
            }
            catch { }
        }

        public AcousticDevice Data { get; set; }

        /// <summary>
        /// Runs on the UI thread through Dispatcher.BeginInvoke. It does nothing while Data is
        /// null, and a null dictionary keeps the control's current channel names.
        /// </summary>
        private void Sync(Dictionary<int, string> channels)
        {
            if (Data == null)
                return;
            try
            {
                if (channels != null)
                    controlGroup.ChannelNames = channels;
                controlGroup.ItemsSource = Data;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// For each key, cast to int, keeps the first non-empty name; for example the pairs (1,
        /// ""), (1, "A"), (1, "B") give {1: "A"}. Any exception discards partial results and
        /// returns an empty dictionary.
        /// </summary>
        public Dictionary<int, string> TryGetChannelNames()
        {
            try
            {
                Dictionary<int, string> res = new Dictionary<int, string>();
                foreach (var ch in SqlCommands.GetChannelNamesById(_deviceId))
                {
                    if (!res.ContainsKey((int)ch.Key))
                    {
                        if (!string.IsNullOrEmpty(ch.Value))
                        {
                            res.Add((int)ch.Key, ch.Value);
                        }
                    }
                }
                return res;
            }
            catch
            {
                return new Dictionary<int, string>();
            }
        }

        private void StartLoad()
        {
            try
            {
                var data = DataSourceAdapter.Current.GetRawDataItem(_deviceId, _time, true, RawDataMode.Detail);
                var header = data.Where(b => b.Type == (int)RawDataType.Header).Select(b => b.Data).FirstOrDefault();
                // Without a header item nothing is posted, so the control is never populated.
                if (header == null) return;


                var d = TryGetChannelNames();
                Dispatcher.BeginInvoke(new Action<Dictionary<int, string>>(Sync), d);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        /// <summary>
        /// Disposal errors are swallowed so they do not propagate out of the closing handler.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                controlGroup.Dispose();
            }
            catch { }
        }
    }
}
