/*
 * Shows one framed chart per enabled channel of an acoustic device in a near-square grid, and lets
 * the user zoom one frame to fill the grid. AppendData rebuilds all frames when a shown channel
 * has gone or been disabled, adds frames for new channels and hands each chart its channel's
 * points. The _selected field, set by frame clicks, marks the zoom: while it holds a value, layout
 * is skipped and the other frames stay collapsed, and a further click restores the grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// Interaction logic for AcousticPdControlGrid.xaml
    /// </summary>
    public partial class AcousticPdControlGrid : UserControl, IDisposable
    {
        #region input
        /// <summary>
        /// Optional display names keyed by channel number; a channel with no entry, or a null
        /// dictionary, gets the localized channel word plus its number counted from one, so channel
        /// 0 shows as 1.
        /// </summary>
        public Dictionary<int, string> ChannelNames { get; set; } = new Dictionary<int, string>();
        #endregion

        #region internal fields
        /// <summary>
        /// Channel number of the zoomed frame, or null while all frames are shown in the grid.
        /// </summary>
        int? _selected = null;
        List<ControlFrame> _frames = new List<ControlFrame>();
        #endregion

        #region ctor
        public AcousticPdControlGrid()
        {
            InitializeComponent();
        }
        #endregion

        #region internal methods
        public void AppendData(JalvaRel.Data.AcousticDevice device)
        {
            try
            {
                var exists = _frames.Select(f => f.ChildControl).OfType<AcousticPdControl>().ToList();
                // If any shown channel number is missing from the enabled channels, every frame is
                // disposed and rebuilt, so the grid never keeps a gap; new channels alone only add
                // frames.
                if (exists.Select(c => c.Number).Except(device.Where(d => d.IsEnabled).Select(d => d.Number)).Count() > 0)
                {
                    Clear();
                    exists.Clear();
                }
                bool positionChanged = false;
                foreach (var channel in device.Where(d => d.IsEnabled))
                {
                    var found = exists.FirstOrDefault(i => i.Number == channel.Number);
                    if (found == null)
                    {
                        string name;
                        if (ChannelNames == null || !ChannelNames.TryGetValue(channel.Number, out name))
                            name = string.Format("{0} {1}", Tools.Properties.Resources.Channel, channel.Number + 1);
                        var f = new ControlFrame() { Text = name };
                        f.FrameSelected += frame_FrameSelected;
                        found = new AcousticPdControl() { Number = channel.Number };
                        f.ChildControl = found;
                        _frames.Add(f);
                        this.root.Children.Add(f);
                        positionChanged = true;
                    }
                    // Existing charts are not recreated; each call just rebinds them to the
                    // channel's current points.
                    found.ItemsSource = channel.Points;
                }
                if (positionChanged)
                {
                    // Adding a frame resets any zoom, since the new frame must be visible in the
                    // full grid; the zoom goes first, so the layout below is not skipped.
                    _selected = null;
                    SetControlGridPosition();
                    SetAllVisible();
                }
            }
            catch
            {
            }
        }
        void SetControlGridPosition()
        {
            if (_frames.Count > 0 && !_selected.HasValue)
            {
                this.root.RowDefinitions.Clear();
                this.root.ColumnDefinitions.Clear();
                // Rows are the floor of the square root of the frame count, and columns are count
                // / rows plus the remainder, which always gives at least as many cells as frames:
                // 5 frames give 2 rows and 2 + 1 = 3 columns, and 3 frames give 1 row and 3
                // columns.
                int rowCount = Math.Max(1, (int)Math.Sqrt(_frames.Count));
                int columnCount = Math.Max(_frames.Count / rowCount + _frames.Count % rowCount, 1);
                // A single row or column gets no definition, so the grid's implicit single cell is
                // used.
                if (rowCount > 1)
                    for (int i = 0; i < rowCount; i++)
                        this.root.RowDefinitions.Add(new RowDefinition());
                if (columnCount > 1)
                    for (int i = 0; i < columnCount; i++)
                        this.root.ColumnDefinitions.Add(new ColumnDefinition());
                // Frames are placed row by row in the order they were added; spare cells at the
                // end stay empty.
                var frames = _frames.ToList();
                for (int i = 0; i < rowCount; i++)
                {
                    for (int j = 0; j < columnCount; j++)
                    {
                        if (frames.Count > 0)
                        {
                            ControlFrame frame = frames[0];
                            Grid.SetRow(frame, i);
                            Grid.SetColumn(frame, j);
                            frames.RemoveAt(0);
                        }
                    }
                }
            }
        }
        void SelectControl(UIElement key)
        {
            // Without row and column definitions the grid has one cell, so the kept frame fills
            // the whole control while the others are collapsed.
            this.root.RowDefinitions.Clear();
            this.root.ColumnDefinitions.Clear();
            foreach (var v in _frames.Where(v => v != key))
            {
                v.Visibility = Visibility.Collapsed;
            }
        }
        void Clear()
        {
            foreach (var f in _frames)
            {
                f.FrameSelected -= frame_FrameSelected;
                f.Dispose();
            }
            _frames.Clear();
            this.root.Children.Clear();
        }
        /// <summary>
        /// Clicks toggle the zoom: when a frame is zoomed, a click from any frame returns to the
        /// grid; otherwise the clicked frame is zoomed, but only if its child is an acoustic chart.
        /// </summary>
        void frame_FrameSelected(object sender, EventArgs e)
        {
            try
            {
                if (_selected != null)
                {
                    _selected = null;
                    SetControlGridPosition();
                    SetAllVisible();
                }
                else
                {
                    var f = sender as ControlFrame;
                    if (f == null) return;
                    var key = f.ChildControl as AcousticPdControl;
                    if (key == null) return;
                    _selected = key.Number;
                    SelectControl(sender as UIElement);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Window.GetWindow(this).Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
        void SetAllVisible()
        {
            foreach (var v in _frames)
            {
                v.Visibility = Visibility.Visible;
            }
        }
        #endregion

        #region IDisposable
        public void Dispose()
        {
            Clear();
        }
        #endregion
    }
}
