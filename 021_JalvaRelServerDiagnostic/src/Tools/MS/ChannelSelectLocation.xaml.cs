using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JalvaRel.CommonObjects;
using JalvaRel.Server.Diagnostic.Charts.Objects;

namespace JalvaRel.Server.Diagnostic.MS
{
    /// <summary>
    /// Picks the two channels a PD is located between: a source channel of the device of the
    /// measurement and a target channel of the same device, or with Multiple of another device.
    /// The devices offered are those on a line (DistObjects, the lines with a segment on the
    /// device) with it and those of its object, as the user's role permits; a device's channels
    /// are the channels of its line segments, else of its signals. OK needs a channel on each side.
    /// </summary>
    public partial class ChannelSelectLocation : Window
    {
        private readonly DeviceLocationInfo _source;

        public ChannelSelectLocation(long deviceId, DateTime time)
        {
            InitializeComponent();
            var roots = DataSourceAdapter.Current.GetRootObjects();
            var device = roots.GetDeviceById(deviceId);
            DistObjects = DataSourceAdapter.Current.GetDistObjects(null)?.Where(o => o.Segments.Any(s => s.DeviceId == deviceId)).ToList()
                          ?? new List<DistObject>();
            _source = Create(device);
            sourceName.Text = device.Name;
            sourceChannels.ItemsSource = _source.Channels;
            var lineDevices = DistObjects.SelectMany(o => o.Segments).Select(s => (long)s.DeviceId);
            var ownerDevices = device.Owner?.GetInternalDevices().Select(d => d.Id) ?? Enumerable.Empty<long>();
            targetBox.ItemsSource = lineDevices.Concat(ownerDevices).Distinct()
                .Where(id => id != deviceId && LocalRoleManager.Current.IsDeviceIdPermitted(id))
                .Select(id => roots.GetDeviceById(id)).Where(d => d != null).Select(Create).ToList();
            SetTarget(Create(device));
        }

        public bool Multiple { get; private set; }

        public DeviceLocationInfo SourceDevice => _source;

        public DeviceLocationInfo TargetDevice { get; private set; }

        public List<DistObject> DistObjects { get; }

        private DeviceLocationInfo Create(Device device)
        {
            var channels = DistObjects.SelectMany(o => o.Segments).Where(s => s.DeviceId == device.Id).Select(s => (int)s.Channel).ToList();
            if (channels.Count == 0)
                channels = device.GetSignals().Select(s => s.Channel ?? s.Owner?.Channel).Where(c => c.HasValue).Select(c => c.Value).ToList();
            var info = new DeviceLocationInfo { SourceDevice = device };
            foreach (var channel in channels.Distinct().OrderBy(c => c))
                info.Channels.Add(new DeviceLocationChannel { Index = channel, Name = $"{Tools.Properties.Resources.Channel} {channel + 1}" });
            return info;
        }

        private void SetTarget(DeviceLocationInfo target)
        {
            TargetDevice = target;
            targetChannels.ItemsSource = target?.Channels;
        }

        private void multipleBox_Changed(object sender, RoutedEventArgs e)
        {
            Multiple = multipleBox.IsChecked == true;
            targetBox.IsEnabled = Multiple;
            SetTarget(Multiple ? targetBox.SelectedItem as DeviceLocationInfo : Create(_source.SourceDevice));
        }

        private void targetBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Multiple)
                SetTarget(targetBox.SelectedItem as DeviceLocationInfo);
        }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            if (!(sourceChannels.SelectedItem is DeviceLocationChannel source) || !(targetChannels.SelectedItem is DeviceLocationChannel target))
                return;
            source.IsSelected = true;
            target.IsSelected = true;
            DialogResult = true;
        }
    }
}
