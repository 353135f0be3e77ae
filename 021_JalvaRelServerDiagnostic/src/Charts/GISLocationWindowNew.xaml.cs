using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JalvaRel.Data;
using JalvaRel.Data.Processing;
using JalvaRel.Location;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// PD source location between any two of several sensors (the channels of one or more devices): the user picks
    /// the two, and their pulses are located as GISLocationWindow does. The section between them is the length of
    /// their location tree (the folder's schematic database) when one is kept for the pair or for the first sensor,
    /// else the settings' distance. The settings are changed in place, so the caller keeps what the user ends with.
    /// </summary>
    public partial class GISLocationWindowNew : Window
    {
        private readonly PulseGroupCollection _set;
        private readonly GISPulseProcessorSettings _settings;
        private readonly InterdeviceSync _syncType;
        private readonly LocationTreeWrappeerCollection _locations;

        public GISLocationWindowNew(PulseGroupCollection set, GISPulseProcessorSettings settings, InterdeviceSync syncType, List<SensorId> channels, ScaleFactorList factors, LocationTreeWrappeerCollection locations)
        {
            InitializeComponent();
            _set = set;
            _settings = settings;
            _syncType = syncType;
            _locations = locations;
            sourceBox.ItemsSource = channels;
            targetBox.ItemsSource = channels;
            sourceBox.SelectedIndex = 0;
            targetBox.SelectedIndex = channels.Count > 1 ? 1 : 0;
            sourceBox.SelectionChanged += sensor_SelectionChanged;
            targetBox.SelectionChanged += sensor_SelectionChanged;
            relative.IsChecked = settings.IsRelative;
            absolute.IsChecked = !settings.IsRelative;
            factorBox.ItemsSource = factors?.Items;
            factorBox.SelectedItem = factors?.Items.FirstOrDefault(f => f.Name == settings.ShortFactor?.Name);
            ShowSection();
            Locate();
        }

        private SensorId Source => sourceBox.SelectedItem as SensorId;

        private SensorId Target => targetBox.SelectedItem as SensorId;

        private PulseGroup GetGroup(SensorId sensor)
        {
            return sensor == null ? null : _set.Items.FirstOrDefault(g => g.DeviceKey == sensor.Key && g.Channel == sensor.Channel);
        }

        /// <summary>
        /// The section length from the location tree of the pair (or of the first sensor) into the distance box.
        /// </summary>
        private void ShowSection()
        {
            if (Source == null || Target == null || _locations == null)
                return;
            var wrapper = _locations.GetWrapper(Source.Channel, Target.Channel) ?? _locations.GetWrapper(Source.Channel);
            if (wrapper?.Tree != null)
                _settings.Distance = wrapper.Tree.MaxDistance();
            distanceBox.Text = _settings.Distance.ToString(CultureInfo.CurrentCulture);
        }

        private void Locate()
        {
            var source = GetGroup(Source);
            var target = GetGroup(Target);
            var line = source == null || target == null || source == target
                ? new List<PulseLineItem>()
                : GISPulseProcessor.GetPulseLine(GISLocationWindow.GetDistances(source, target, _settings, (int)_syncType), 0);
            resultText.Text = GISLocationWindow.ShowLine(plot, line, $"{Source?.Name} – {Target?.Name}");
        }

        private void sensor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ShowSection();
            Locate();
        }

        private void refresh_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                GISLocationWindow.ReadSettings(_settings, relative.IsChecked == true, distanceBox.Text, factorBox.SelectedItem);
                Locate();
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
