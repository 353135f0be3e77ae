/*
 * Loads the named parameters from the headers of a folder's measurements off the UI thread, builds
 * the tree of groups, channels and values from them, and draws each checked value as a line series
 * against a date-time axis. Bind must run first: it sets Folder, fills _groups, restores the saved
 * choice and redraws. SetSelectedChannels and the tree's check boxes change IsEnabled on the
 * values and redraw; only the check boxes save the choice. Each Redraw builds a new PlotModel, and
 * the marker line is then added to it again.
 */
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using Privilix.Portable.DataModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Privilix.Portable.ParamTrend
{
    /// <summary>
    /// The trend under the content area: the named parameters (NamedParameter) of every measurement of a
    /// folder, drawn against time. The tree on the left holds the parameter groups the device's browser
    /// names (ChannelGroupGroup), per channel (ChannelGroup) and per value (ValueGroup); the checked values
    /// are drawn, and the choice is kept per folder in trendselectioninfo.xml. A vertical line marks the
    /// measurement shown above.
    /// </summary>
    public partial class ParamTrendControl : UserControl
    {
        /// <summary>
        /// Colours are handed out in order across all values of one Load and wrap modulo 12, so the
        /// 13th value gets Blue again.
        /// </summary>
        private static readonly Color[] Palette =
        {
            Colors.Blue, Colors.Red, Colors.Green, Colors.DarkOrange, Colors.Purple, Colors.Teal,
            Colors.Brown, Colors.Magenta, Colors.Olive, Colors.Navy, Colors.Crimson, Colors.DarkCyan
        };

        /// <summary>
        /// The one list the tree shows; Bind clears and refills it.
        /// </summary>
        private readonly List<ChannelGroupGroup> _groups = new List<ChannelGroupGroup>();
        /// <summary>
        /// The marker in the current plot.Model only; Redraw forgets it because the new model does
        /// not hold it.
        /// </summary>
        private LineAnnotation _annotation;

        public ParamTrendControl()
        {
            InitializeComponent();
        }

        public DeviceFolder Folder { get; private set; }

        public MeasureInfo SelectedMeasure { get; set; }

        /// <summary>
        /// Loads the headers of the folder's measurements off the UI thread (only those whose type the
        /// browser can put in one trend with the given measurement) and draws them. A null folder clears
        /// the trend.
        /// </summary>
        public async Task Bind(DeviceFolder folder, MeasureInfo measure)
        {
            // Set before the await so that RestoreSelection and Redraw see the new folder and
            // measurement.
            Folder = folder;
            SelectedMeasure = measure;
            _groups.Clear();
            // No browser (null folder, no parent device or no plugin for its type) leaves _groups
            // empty, and the trend shows emptyText.
            var browser = folder?.ParentDevice == null ? null : DeviceBrowserManager.GetPlugin(folder.ParentDevice.Type);
            if (browser != null)
            {
                _groups.AddRange(await Task.Run(() => Load(folder, measure, browser)));
                RestoreSelection();
            }
            // Setting null first makes the tree re-read the list, since assigning the same
            // instance again would not refresh it.
            parameterTree.ItemsSource = null;
            parameterTree.ItemsSource = _groups;
            Redraw();
        }

        private static List<ChannelGroupGroup> Load(DeviceFolder folder, MeasureInfo measure, IDeviceMeasureBrowser browser)
        {
            // The type stays null when there is no measurement or its header cannot be read, and
            // then measurements of every type are taken.
            MeasureType? type = null;
            if (measure != null)
            {
                if (measure.HeaderParameters == null)
                {
                    // Headers are read once and cached on the MeasureInfo for later calls.
                    measure.HeaderParameters = measure.LoadHeaderParameters();
                }
                type = measure.HeaderParameters?.MeasureType;
            }
            var parameters = new List<NamedParameter>();
            foreach (var m in folder.GetMeasures().ToArray())
            {
                if (m.HeaderParameters == null)
                {
                    m.HeaderParameters = m.LoadHeaderParameters();
                }
                var header = m.HeaderParameters;
                // Measurements without a header or not marked RegularDisplay give no points.
                if (header == null || !m.RegularDisplay)
                {
                    continue;
                }
                if (type.HasValue && !browser.MeasureTypesTrendCompatible(type.Value, header.MeasureType))
                {
                    continue;
                }
                parameters.AddRange(header.Parameters);
            }
            var result = new List<ChannelGroupGroup>();
            var color = 0;
            foreach (var named in browser.GetNamedParameterGroups() ?? new List<NamedParameterGroup>())
            {
                var groupGroup = new ChannelGroupGroup { Name = named.Name, IsExpanded = named.IsExpanded };
                // A parameter whose id is listed in two named groups appears in both. Within a
                // group, values are split by the (Channel, Group) pair, in order of first
                // occurrence.
                foreach (var channel in parameters.Where(p => named.Id.Contains(p.Id)).GroupBy(p => new { p.Channel, p.Group }))
                {
                    var channelGroup = new ChannelGroup { Parent = groupGroup, Channel = channel.Key.Channel, GroupName = channel.Key.Group };
                    foreach (var values in channel.GroupBy(p => p.Id))
                    {
                        var first = values.First();
                        var valueGroup = new ValueGroup(channelGroup)
                        {
                            Id = values.Key,
                            Name = first.Name,
                            Units = first.UnitKey,
                            Channel = channel.Key.Group,
                            Color = Palette[color++ % Palette.Length],
                            IsEnabled = named.CheckSelected && channelGroup.Groups.Count == 0
                        };
                        // Sorted by time so the series joins its points in chronological order.
                        valueGroup.Values.AddRange(values.OrderBy(v => v.Time));
                        channelGroup.Groups.Add(valueGroup);
                    }
                    groupGroup.Groups.Add(channelGroup);
                }
                // Named groups with no matching parameters are left out of the tree.
                if (groupGroup.Groups.Count > 0)
                {
                    result.Add(groupGroup);
                }
            }
            return result;
        }

        private IEnumerable<ChannelGroup> ChannelGroups
        {
            get { return _groups.SelectMany(g => g.Groups); }
        }

        /// <summary>
        /// The values checked last time for this device and set of values replace the defaults.
        /// </summary>
        private void RestoreSelection()
        {
            // The lookup is by device type, the distinct value ids now present and the folder;
            // null keeps the defaults from Load.
            var saved = TtendSelectionSaveCollection.Factory.GetByDevice(Folder.DeviceType, ChannelGroups.SelectMany(c => c.Groups).Select(v => v.Id).Distinct(), Folder);
            if (saved == null)
            {
                return;
            }
            foreach (var channelGroup in ChannelGroups)
            {
                // Channels with no saved entry keep their defaults; on the others a value is
                // checked exactly when its id was saved.
                var selection = saved.ChannelSelection.FirstOrDefault(s => s.Channel == channelGroup.Channel);
                if (selection != null)
                {
                    foreach (var valueGroup in channelGroup.Groups)
                    {
                        valueGroup.IsEnabled = selection.Items.Contains(valueGroup.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Draws the values of the given channels only: the kinds of value checked now are kept, on
        /// these channels (the first kind when none is checked).
        /// </summary>
        public Task SetSelectedChannels(uint[] channels)
        {
            if (channels != null)
            {
                foreach (var groupGroup in _groups)
                {
                    // Channels with an undefined number are skipped and keep their state.
                    var channelGroups = groupGroup.Groups.Where(c => !NamedParameter.IsChannelUndefined(c.Channel)).ToArray();
                    // The ids come from all defined channels of the group. For example, if id 100
                    // is checked only on channel 3 and channels = [1, 2], then channels 1 and 2
                    // get id 100 and channel 3 is unchecked.
                    var ids = channelGroups.SelectMany(c => c.Groups).Where(v => v.IsEnabled).Select(v => v.Id).Distinct().ToList();
                    foreach (var channelGroup in channelGroups)
                    {
                        var shown = channels.Contains((uint)channelGroup.Channel);
                        foreach (var valueGroup in channelGroup.Groups)
                        {
                            // When nothing is checked, each shown channel gets its first value.
                            valueGroup.IsEnabled = shown && (ids.Count == 0 ? valueGroup == channelGroup.Groups[0] : ids.Contains(valueGroup.Id));
                        }
                    }
                }
                Redraw();
            }
            // A null array changes nothing and does not redraw.
            return Task.FromResult(0);
        }

        /// <summary>
        /// Moves the marker line to the time of the measurement (none for null).
        /// </summary>
        public void SetAnnotation(MeasureInfo measure)
        {
            var model = plot.Model;
            // Before the first Redraw there is no model to mark.
            if (model == null)
            {
                return;
            }
            if (_annotation != null)
            {
                model.Annotations.Remove(_annotation);
                _annotation = null;
            }
            if (measure != null)
            {
                // X uses the same DateTimeAxis conversion as the series points, so the line falls
                // on the measurement's time.
                _annotation = new LineAnnotation { Type = LineAnnotationType.Vertical, X = DateTimeAxis.ToDouble(measure.Time), Color = OxyColors.Gray };
                model.Annotations.Add(_annotation);
            }
            // False redraws without re-reading the series data.
            plot.InvalidatePlot(false);
        }

        private void Redraw()
        {
            // Every series is rebuilt from the current IsEnabled flags.
            var model = new PlotModel();
            model.Axes.Add(new CustomDateTimeAxis { Position = AxisPosition.Bottom });
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Left });
            foreach (var valueGroup in ChannelGroups.SelectMany(c => c.Groups).Where(v => v.IsEnabled))
            {
                var series = new LineSeries
                {
                    Title = string.Format("{0} {1}", valueGroup.Channel, valueGroup.Title),
                    Color = OxyColor.FromRgb(valueGroup.Color.R, valueGroup.Color.G, valueGroup.Color.B),
                    MarkerType = MarkerType.Circle
                };
                series.Points.AddRange(valueGroup.Values.Select(v => new DataPoint(DateTimeAxis.ToDouble(v.Time), v.Value)));
                model.Series.Add(series);
            }
            // Dropped so that SetAnnotation does not try to remove a marker from the old model.
            _annotation = null;
            plot.Model = model;
            // The text depends on the groups, not the series: with groups present but nothing
            // checked, the plot stays blank with no text.
            emptyText.Visibility = _groups.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            SetAnnotation(SelectedMeasure);
        }

        private void selection_Click(object sender, RoutedEventArgs e)
        {
            Redraw();
            // The choice is saved after the redraw; with no folder, a null device type is passed.
            TtendSelectionSaveCollection.Factory.SetSelected(Folder?.DeviceType, ChannelGroups, Folder);
        }
    }
}
