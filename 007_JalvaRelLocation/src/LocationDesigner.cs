/*
 * This Canvas rebuilds all of its children from the LocationTree on every Redraw. Metres map to x
 * through one scale that fits the longest distance into the width between the margins, and rows
 * map to y. Each node is a JoinControl tagged with its tree item, and the DefectSliderControl is
 * placed again after every rebuild. A left press reports ElementAction and can start a drag with
 * mouse capture; moving shifts the node, and release raises DataRefreshNeeded if anything moved.
 * The owner calls HandleMouseMove to move the slider, and must call Redraw after it changes the
 * tree or the size, because the scale is set there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace JalvaRel.Location
{
    /// <summary>
    /// Draws a cable route left to right (branches on rows below), with a defect slider on the
    /// main line. Nodes can be dragged along the cable; clicks are reported as ElementAction.
    /// </summary>
    public class LocationDesigner : Canvas
    {
        /// <summary>
        /// Edge is the pixel margin at each side, LineY is the y of row 0, and RowStep is the
        /// spacing between rows.
        /// </summary>
        private const double Edge = 20;
        private const double LineY = 44;
        private const double RowStep = 30;
        private const double SliderWidth = 60;

        /// <summary>
        /// Created once and added back after every Children.Clear in Redraw.
        /// </summary>
        private readonly DefectSliderControl _slider = new DefectSliderControl { Width = SliderWidth };
        /// <summary>
        /// Pixels per metre, set in Redraw. It is 0 when the route has no length or the canvas has
        /// no width, which makes ToMeters return 0 and HandleMouseMove do nothing.
        /// </summary>
        private double _scale;
        /// <summary>
        /// The highest row number handed out to a branch during the current Redraw.
        /// </summary>
        private int _rows;
        /// <summary>
        /// Non-null only between a press that captured the mouse and the following button release.
        /// </summary>
        private LocationTreeItem _dragged;
        /// <summary>
        /// Whether the drag changed any distance; it decides whether DataRefreshNeeded is raised.
        /// </summary>
        private bool _moved;

        public LocationDesigner()
        {
            // Leaves room for the main line and one row below it until Redraw sets Height.
            MinHeight = LineY + RowStep;
            // A transparent background is hit-tested in WPF, so clicks between nodes still reach
            // OnMouseLeftButtonDown.
            Background = Brushes.Transparent;
            ClipToBounds = true;
        }

        /// <summary>
        /// Unit text put after distances.
        /// </summary>
        public static string MetersText { get; set; } = "m";

        public LocationTree Tree { get; private set; }

        /// <summary>
        /// Sensors that may be placed on the route.
        /// </summary>
        public IEnumerable<SensorId> SensorNames { get; set; }

        /// <summary>
        /// Metres from the start of the route to the defect slider.
        /// </summary>
        public double CurrentSliderPosition { get; private set; }

        public event EventHandler<LocationSliderEventArgs> LocationSliderValueChanged;

        /// <summary>
        /// The user changed the route (moved a node).
        /// </summary>
        public event EventHandler DataRefreshNeeded;

        public event EventHandler<ElementActionEventArgs> ElementAction;

        public void Draw(LocationTree tree)
        {
            Tree = tree;
            Redraw();
        }

        public void Redraw()
        {
            Children.Clear();
            if (Tree == null)
                return;
            var length = Tree.MaxDistance();
            var width = ActualWidth - 2 * Edge;
            // For example, a 200 m route on an ActualWidth of 440 gives a width of 400 and a scale
            // of 2, so a node at 50 m is drawn at x 120.
            _scale = length > 0 && width > 0 ? width / length : 0;
            _rows = 0;
            foreach (var root in Tree.Items)
            {
                // Every root is drawn on row 0, and DrawLine then recurses through its
                // descendants.
                DrawNode(root, 0);
                DrawLine(root, 0);
            }
            // Height grows by one RowStep per branch row; with two branch rows it is 44 + 30 * 3 =
            // 134.
            Height = LineY + RowStep * (_rows + 1);
            // Added last so that it is drawn above the lines and nodes.
            Children.Add(_slider);
            PlaceSlider();
        }

        /// <summary>
        /// The first child continues on the row of its parent, every further child opens a new
        /// row.
        /// </summary>
        private void DrawLine(LocationTreeItem item, int row)
        {
            for (var i = 0; i < item.Items.Count; i++)
            {
                var child = item.Items[i];
                var childRow = row;
                if (i > 0)
                    childRow = ++_rows;
                var x0 = X(Tree.AbsDistance(item));
                var x1 = X(Tree.AbsDistance(child));
                // A gray drop is drawn at the parent's x, from the parent's row down to the branch
                // row.
                if (childRow != row)
                    Children.Add(new Line { X1 = x0, X2 = x0, Y1 = Y(row), Y2 = Y(childRow), Stroke = Brushes.Gray, StrokeThickness = 1 });
                Children.Add(new Line { X1 = x0, X2 = x1, Y1 = Y(childRow), Y2 = Y(childRow), Stroke = Brushes.Black, StrokeThickness = 3 });
                DrawNode(child, childRow);
                DrawLine(child, childRow);
            }
        }

        private void DrawNode(LocationTreeItem item, int row)
        {
            var abs = Tree.AbsDistance(item);
            var x = X(abs);
            // An untitled node is labelled with its absolute distance rounded to one decimal, so
            // 12.345 becomes "12.3 m".
            var text = string.IsNullOrEmpty(item.Settings.Title) ? $"{Math.Round(abs, 1)} {MetersText}" : item.Settings.Title;
            var node = new JoinControl { Tag = item, ToolTip = text };
            // Start, And and End nodes are filled black, nodes with sensors steel blue, and the
            // rest keep the JoinControl's own fill.
            if (item.Type == LocationTreeItemType.Start || item.Type == LocationTreeItemType.And || item.Type == LocationTreeItemType.End)
                node.JointFill = Brushes.Black;
            else if (item.Settings.Sensors.Count > 0)
                node.JointFill = Brushes.SteelBlue;
            // Shifted 7 px left and up from its point on the line.
            SetLeft(node, x - 7);
            SetTop(node, Y(row) - 7);
            Children.Add(node);
            var label = new TextBlock { Text = text, FontSize = 10 };
            SetLeft(label, x + 4);
            SetTop(label, Y(row) + 6);
            Children.Add(label);
        }

        private double X(double meters) => Edge + meters * _scale;

        private static double Y(int row) => LineY + row * RowStep;

        /// <summary>
        /// Converts pointer x back to metres, never below 0.
        /// </summary>
        private double ToMeters(Point point) => _scale > 0 ? Math.Max(0, (point.X - Edge) / _scale) : 0;

        private void PlaceSlider()
        {
            if (Tree == null)
                return;
            _slider.MainPath = Tree.GetMainPath();
            _slider.Start = new Point(X(0), LineY);
            // Converts the slider's LogicalDistance from metres into pixels with the current
            // scale.
            _slider.ActualDistance = _slider.LogicalDistance * _scale;
            _slider.CurrentPosition = CurrentSliderPosition;
            // Centres the slider on its position.
            SetLeft(_slider, X(CurrentSliderPosition) - SliderWidth / 2);
            SetTop(_slider, 0);
        }

        /// <summary>
        /// Moves the slider; with notify the LocationSliderValueChanged event is raised.
        /// </summary>
        public void SetSliderPosition(double meters, bool notify = false)
        {
            CurrentSliderPosition = meters;
            PlaceSlider();
            if (notify)
                LocationSliderValueChanged?.Invoke(this, new LocationSliderEventArgs(meters));
        }

        /// <summary>
        /// Follows the pointer: drags the held node, or with the left button down moves the slider
        /// along the main line.
        /// </summary>
        public void HandleMouseMove(MouseEventArgs e)
        {
            if (Tree == null || _scale <= 0)
                return;
            if (_dragged != null)
            {
                Drag(e);
                return;
            }
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // The slider stops at the furthest absolute distance on the main path, or at 0
                // when the path is empty.
                var max = Tree.GetMainPath().Select(Tree.AbsDistance).DefaultIfEmpty(0).Max();
                SetSliderPosition(Math.Min(ToMeters(e.GetPosition(this)), max), true);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // While the mouse is captured, the drag follows here even when the owner does not call
            // HandleMouseMove.
            if (_dragged != null)
                Drag(e);
        }

        /// <summary>
        /// Puts the held node under the pointer, between its parent and its next node; the nodes
        /// after it stay where they are on the cable.
        /// </summary>
        private void Drag(MouseEventArgs e)
        {
            // The target is clamped between the parent and the first child. For example, with the
            // parent at 10, the node at 30, the next node at 50 and the pointer at 60, the target
            // is 50 and delta is 20. The node's Distance grows by 20 and each child's shrinks by
            // 20, so their absolute positions stay the same.
            var min = Tree.AbsDistance(_dragged.Parent);
            var next = _dragged.Items.FirstOrDefault();
            var max = next == null ? double.MaxValue : Tree.AbsDistance(next);
            var target = Math.Min(Math.Max(ToMeters(e.GetPosition(this)), min), max);
            var delta = target - Tree.AbsDistance(_dragged);
            // Nothing changed, so the redraw is skipped.
            if (delta == 0)
                return;
            _dragged.Distance += delta;
            foreach (var child in _dragged.Items)
                child.Distance -= delta;
            _moved = true;
            // The redraw also recomputes the scale, which can change if the route's maximum
            // distance changed.
            Redraw();
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (Tree == null)
                return;
            var node = FindNode(e.OriginalSource as DependencyObject);
            var tag = new LocationElementTag();
            double distance;
            if (node?.Tag is LocationTreeItem item)
            {
                tag.IsElement = true;
                tag.Current = item;
                tag.Next = item.Items.FirstOrDefault();
                // For a node, the reported distance is its own Distance value, not its absolute
                // distance.
                distance = item.Distance;
                // Only a single click on a node that has a parent starts a drag; double clicks are
                // only reported.
                if (e.ClickCount == 1 && item.Parent != null && CaptureMouse())
                {
                    _dragged = item;
                    _moved = false;
                }
            }
            else
            {
                var meters = ToMeters(e.GetPosition(this));
                var path = Tree.GetMainPath();
                // On empty space, Current is the last main-path node at or before the click, or
                // the first one. With nodes at 0, 40 and 90, a click at 60 m gives the node at 40
                // and a distance of 20.
                tag.Current = path.LastOrDefault(p => Tree.AbsDistance(p) <= meters) ?? path.FirstOrDefault();
                tag.Next = tag.Current?.Items.FirstOrDefault();
                distance = tag.Current == null ? meters : meters - Tree.AbsDistance(tag.Current);
            }
            // Raised for every press, including one that starts a drag.
            ElementAction?.Invoke(this, new ElementActionEventArgs(tag, distance, e.ClickCount));
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (_dragged == null)
                return;
            _dragged = null;
            ReleaseMouseCapture();
            // A click without movement does not raise DataRefreshNeeded.
            if (_moved)
                DataRefreshNeeded?.Invoke(this, EventArgs.Empty);
        }

        private static JoinControl FindNode(DependencyObject source)
        {
            // Climbs the visual tree, using the logical parent for elements that are not visuals.
            // A click on a label never meets a JoinControl, so it is handled like a click on empty
            // space.
            while (source != null && !(source is JoinControl))
                source = source is Visual ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
            return source as JoinControl;
        }
    }
}
