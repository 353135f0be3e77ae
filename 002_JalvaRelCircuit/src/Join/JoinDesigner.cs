/*
 * Lays out, draws and lets the user drag a diagram of JoinItem boxes joined by BrokenLine
 * connectors on a canvas. Build turns saved packages into items, chooses each item's row
 * (Position) and content from its settings, and adds top and bottom connection points. It then
 * calls DrawItems, which places the rows and creates a line wherever one point's ConnectionId
 * equals another point's Id. The mouse handlers share the selection fields, p1 and the drag flags:
 * a press picks an item or a line segment, a move drags it, and a release re-routes the lines on a
 * moved item. SaveConfig and LoadConfig keep item positions by Title and line points by endpoint
 * ids; LoadConfig does nothing until Build has created items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using JalvaRel.Circuit;
using JalvaRel.Circuit.CircuitMan;
using JalvaRel.Circuit.Join;

namespace JalvaRel.Circuit.Join
{
    public class JoinDesigner : Canvas
    {
        /// <summary>
        /// When true, all three mouse handlers return at once, so nothing can be selected or
        /// dragged.
        /// </summary>
        bool _isReadOnly = false;
        public bool IsReadOnly { get => _isReadOnly; set => _isReadOnly = value; }

        List<JoinItem> _joinItems = new List<JoinItem>();
        public List<JoinItem> JoinItems { get => _joinItems; set => _joinItems = value; }

        List<BrokenLine> _lines = new List<BrokenLine>();
        public List<BrokenLine> Lines { get => _lines; set => _lines = value; }

        /// <summary>
        /// A Transparent background, unlike a null one, makes the empty canvas area hit-testable,
        /// so presses on blank space still reach these handlers.
        /// </summary>
        public JoinDesigner() : base()
        {
            AllowDrop = true;
            Focusable = false;
            Background = Brushes.Transparent;
        }

        /// <summary>
        /// Drag state shared by the mouse handlers: the two can-move flags record what the press
        /// picked, and moved records whether any move happened before release, so a plain click
        /// does not re-route lines.
        /// </summary>
        bool canMoveJI = false;
        bool canMoveLn = false;
        bool moved = false;

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (_isReadOnly)
            {
                return;
            }
            canMoveJI = false;
            canMoveLn = false;
            // The element hit is usually a child inside a JoinItem, so the search walks up to the
            // owning item; an item takes priority over a line.
            selectJI = FindVisualParent<JoinItem>(e.Source as DependencyObject);
            if(selectJI != null)
            {
                canMoveJI = true;
                p1 = e.GetPosition(this);
            }
            else
            {
                // Only a Line segment starts a line drag; p1 keeps the press point in canvas
                // coordinates.
                selectLn = e.Source as Line;
                if(selectLn != null)
                {
                    canMoveLn = true;
                    p1 = e.GetPosition(this);
                }
            }
            base.OnMouseLeftButtonDown(e);
        }

        JoinItem selectJI = null;
        Line selectLn = null;

        /// <summary>
        /// Returns the nearest ancestor of type T, starting with the parent rather than the child
        /// itself; each call checks one parent and recurses, and the search ends with null at the
        /// root or at any ancestor that is not a UIElement.
        /// </summary>
        public static T FindVisualParent<T>(DependencyObject child) where T : UIElement
        {
            if (child == null)
            {
                return null;
            }
            UIElement parent = VisualTreeHelper.GetParent(child) as UIElement;
            while (parent != null)
            {
                T found = parent as T;
                if (found != null)
                    return found;
                else
                    return FindVisualParent<T>(parent);
            }
            return null;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (_isReadOnly)
            {
                return;
            }
            // Lines were only moved point by point during the drag, so after a real drag each line
            // touching the item is rebuilt and re-routed with the same values used when lines are
            // created and laid out.
            if (canMoveJI && moved)
            {
                foreach(var pp in selectJI.AllPoints())
                {
                    var line = _lines.FirstOrDefault(p => p.FirstId == pp.Id || p.SecondId == pp.Id);
                    if (line != null)
                    {
                        line.Build(40);
                        line.Bypass(15);
                    }
                }
            }
            // Clearing the flags makes later moves without a press do nothing; selectJI and
            // selectLn keep their last values.
            moved = false;
            canMoveJI = false;
            canMoveLn = false;
            base.OnMouseLeftButtonUp(e);
        }

        /// <summary>
        /// Last pointer position; during an item drag it is updated on each move, so each step
        /// applies only the movement since the previous event.
        /// </summary>
        System.Windows.Point p1;

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_isReadOnly)
            {
                return;
            }
            if (canMoveJI)
            {
                moved = true;
                var p2 = e.GetPosition(this);
                // Shifts the item by the pointer delta: with X at 100, a press at 130 and a move
                // to 150, X becomes 150 - (130 - 100) = 120.
                selectJI.X = p2.X - (p1.X - selectJI.X);
                selectJI.Y = p2.Y - (p1.Y - selectJI.Y);
                p1 = p2;
                // Point coordinates are relative to the item, so a point at (10, 0) on an item at
                // (120, 40) puts the line end at (130, 40).
                foreach(var pp in selectJI.AllPoints())
                {
                    var line = _lines.FirstOrDefault(p => p.FirstId == pp.Id || p.SecondId == pp.Id);
                    if(line != null)
                    {
                        line.MovePoint(pp.Id, selectJI.X + pp.X, selectJI.Y + pp.Y);
                    }
                }
                selectJI.DrawThis();
            }
            else if (canMoveLn)
            {
                var p2 = e.GetPosition(this);
                // The owning BrokenLine is found by the Uid of the pressed segment, and the
                // absolute pointer position is passed on.
                var line = _lines.FirstOrDefault(p => p.Lines.Any(pp => pp.Uid == selectLn.Uid));
                if(line != null)
                {
                    line.MoveLine(selectLn, p2.X, p2.Y);
                }
            }
            base.OnMouseMove(e);
        }
        /// <summary>
        /// Build calls this first, so a rebuild starts with no items, lines or visual children.
        /// </summary>
        public void Clear()
        {
            _joinItems.Clear();
            _lines.Clear();
            Children.Clear();
        }
        public void DrawItems()
        {
            // Returning early also keeps Max below from throwing on an empty list.
            if (_joinItems.Count == 0)
            {
                return;
            }
            double y0 = 30;
            double x0 = 60;
            double xStep = 100;
            double yStep = 100;

            double x1 = x0;
            double y1 = y0;

            double maxH = 0;

            // Build gives "AT" items Position 2, which is remapped relative to the highest
            // position: with positions {2, 10, 35} the AT item becomes 32.
            var maxPos = _joinItems.Max(p => p.Position);
            foreach (var ji in _joinItems)
            {
                if(ji.Position == 2)
                {
                    ji.Position = maxPos - 3;
                }
            }

            // Each distinct Position is one row, highest first. Items run left to right from x0,
            // each after the previous width plus 100. The next row starts 100 below the tallest
            // item: heights 50 and 80 at y 30 put the next row at 210.
            foreach (var posit in _joinItems.Select(p => p.Position).Distinct().OrderByDescending(p => p))
            {
                foreach (var ji in _joinItems.Where(p => p.Position == posit))
                {
                    ji.X = x1;
                    ji.Y = y1;
                    x1 += ji.Width + xStep;
                    maxH = Math.Max(maxH, ji.Height);
                }

                x1 = x0;
                y1 += maxH + yStep;
                maxH = 0;
            }
            // y1 is already one yStep past the last row, so the height includes a 100 margin at
            // the bottom, and the width adds the same margin to the rightmost edge.
            Height = Math.Round(y1);
            Width = Math.Round(_joinItems.Max(p => p.X + p.Width) + xStep);

            // Lines use the items' final positions, so they are created only after layout.
            AddLines();

            foreach (var l in _lines.OrderBy(p => p.Points[0]))
            {
                l.Bypass(15);
            }
            // Items are drawn last, once their X and Y are final.
            foreach(var l in _joinItems)
            {
                l.DrawThis();
            }
        }
        /// <summary>
        /// For each unconnected point, finds a point among all items' top points, then bottom
        /// points, whose ConnectionId equals this point's Id. The line runs from that point
        /// (FirstId) to this one (SecondId).
        /// </summary>
        private void AddLines()
        {
            foreach(var ji in _joinItems)
            {
                foreach(var p in ji.BottomPoints.Where(p => !p.Connect))
                {
                    // Matching is one-directional: the other point must name this point's Id.
                    var ji2 = _joinItems.FirstOrDefault(pp => pp.TopPoints.Any(ppp => !(ppp.Connect) && ppp.ConnectionId == p.Id));
                    if(ji2 != null)
                    {
                        var p2 = ji2.TopPoints.FirstOrDefault(pp => pp.ConnectionId == p.Id);
                        // Line ends are absolute: item position plus point offset.
                        var l = new BrokenLine(this, p2.X + ji2.X, p2.Y + ji2.Y, p.X + ji.X, p.Y + ji.Y, 30, 30);
                        l.FirstId = p2.Id;
                        l.SecondId = p.Id;
                        _lines.Add(l);
                        l.Build(40);
                        // Where is evaluated lazily, so marking both ends here makes later
                        // iterations and searches skip them and the pair is joined only once.
                        p.Connect = true;
                        p2.Connect = true;
                    }
                    else
                    {
                        ji2 = _joinItems.FirstOrDefault(pp => pp.BottomPoints.Any(ppp => !(ppp.Connect) && ppp.ConnectionId == p.Id));
                        if(ji2 != null)
                        {
                            var p2 = ji2.BottomPoints.FirstOrDefault(pp => pp.ConnectionId == p.Id);
                            var l = new BrokenLine(this, p2.X + ji2.X, p2.Y + ji2.Y, p.X + ji.X, p.Y + ji.Y, 30, 30);
                            l.FirstId = p2.Id;
                            l.SecondId = p.Id;
                            _lines.Add(l);
                            l.Build(40);
                            p.Connect = true;
                            p2.Connect = true;
                        }
                    }
                }
                // Top points get the same search, covering pairs not already joined from a bottom
                // point.
                foreach (var p in ji.TopPoints.Where(p => !p.Connect))
                {
                    var ji2 = _joinItems.FirstOrDefault(pp => pp.TopPoints.Any(ppp => !(ppp.Connect) && ppp.ConnectionId == p.Id));
                    if (ji2 != null)
                    {
                        var p2 = ji2.TopPoints.FirstOrDefault(pp => pp.ConnectionId == p.Id);
                        var l = new BrokenLine(this, p2.X + ji2.X, p2.Y + ji2.Y, p.X + ji.X, p.Y + ji.Y, 30, 30);
                        l.FirstId = p2.Id;
                        l.SecondId = p.Id;
                        _lines.Add(l);
                        l.Build(40);
                        p.Connect = true;
                        p2.Connect = true;
                    }
                    else
                    {
                        ji2 = _joinItems.FirstOrDefault(pp => pp.BottomPoints.Any(ppp => !(ppp.Connect) && ppp.ConnectionId == p.Id));
                        if(ji2 != null)
                        {
                            var p2 = ji2.BottomPoints.FirstOrDefault(pp => pp.ConnectionId == p.Id);
                            var l = new BrokenLine(this, p2.X + ji2.X, p2.Y + ji2.Y, p.X + ji.X, p.Y + ji.Y, 30, 30);
                            l.FirstId = p2.Id;
                            l.SecondId = p.Id;
                            _lines.Add(l);
                            l.Build(40);
                            p.Connect = true;
                            p2.Connect = true;
                        }
                    }
                }
            }
        }

        public void Build(List<SavePackage> packs)
        {
            Clear();

            foreach(var pack in packs)
            {
                var title = "";
                var ji = new JoinItem();
                ji.JParent = this;
                if (pack.Settings != null)
                {
                    ji.Settings.Reset(pack.Settings);
                }
                // A null pack.Settings reads as having no values here.
                if(pack.Settings?["Title"] != null)
                {
                    title = pack.Settings["Title"];
                }
                // Row choice: "AT" gets the marker 2 that DrawItems remaps, otherwise the numeric
                // voltage class, otherwise 3; a non-numeric voltage class makes Convert.ToInt32
                // throw.
                if(pack.Settings?["Circuit type"] == "AT")
                {
                    ji.Position = 2;
                }
                else if(pack.Settings?["Voltage class"] != null)
                {
                    ji.Position = Convert.ToInt32(pack.Settings["Voltage class"]);
                }
                else
                {
                    ji.Position = 3;
                }
                if(pack.Settings?["Circuit type"] == "AT")
                {
                    ji.Content = new AutotransformerForSub();
                }
                else if(pack.Settings?["Circuit type"] == "GIS")
                {
                    ji.Content = new GIS();
                }
                else if(pack.Settings?["Circuit type"] == "Cable line")
                {
                    ji.Content = new CableLineForSub();
                }
                else
                {
                    ji.Content = new BaseContent();
                }
                var c = ji.Content as BaseContent;
                c.Title = title;
                // Measuring at infinite size and arranging at the desired size gives the content
                // its natural size before it is in the visual tree, and that size becomes the
                // item's size.
                var infSize = new Size(Double.PositiveInfinity, Double.PositiveInfinity);
                c.Measure(infSize);
                c.Arrange(new Rect(new Point(0, 0), c.DesiredSize));
                ji.Width = c.RenderSize.Width;
                ji.Height = c.RenderSize.Height;
                // Only connectable elements become points, in left-to-right order by P0.X; "Input"
                // makes a top point, "Output" a bottom point, and any other mode is ignored.
                foreach(var p in pack.Unpack().Where(p => p.ConnectionType == ElementConnectionType.CanConnect).OrderBy(p => p.P0.X))
                {
                    if (p.Settings.Settings["Connection mode"] == "Input")
                    {
                        ji.AddTopPoint(p.Id, p.Settings.ConnectionId);
                    }
                    else if(p.Settings.Settings["Connection mode"] == "Output")
                    {
                        ji.AddBottomPoint(p.Id, p.Settings.ConnectionId);
                    }
                }
                JoinItems.Add(ji);
            }
            // Rows are drawn highest Position first, so Position++ lifts a cable-line item one row
            // and Position-- drops it one row. It is lifted when it has no top points, when any
            // top point lacks a ConnectionId, or when none of them names an existing point Id;
            // otherwise it drops, e.g. from 10 to 9, below the class-10 row.
            foreach(var por in JoinItems.Where(p => p.Settings["Circuit type"] == "Cable line"))
            {
                if(por.TopPoints.Count == 0)
                {
                    por.Position++;
                }
                else if(por.TopPoints.Select(p => p.ConnectionId).Any(p => !p.HasValue))
                {
                    por.Position++;
                }
                else
                {
                    var allIds = JoinItems.SelectMany(p => p.AllPoints()).Select(p => p.Id);
                    if(por.TopPoints.Select(p => p.ConnectionId.Value).Intersect(allIds).Count() == 0)
                    {
                        por.Position++;
                    }
                    else
                    {
                        por.Position--;
                    }
                }
            }
            DrawItems();
        }
        /// <summary>
        /// Records each item's Title and position and each line's endpoint ids and points, the same
        /// keys LoadConfig matches on.
        /// </summary>
        public SaveConfiguration SaveConfig()
        {
            SaveConfiguration sc = new SaveConfiguration();
            foreach(var p in _joinItems)
            {
                var jisc = new JoinItemSaveConfiguration();
                jisc.Title = p.Settings["Title"];
                jisc.X = p.X;
                jisc.Y = p.Y;
                sc.Items.Add(jisc);
            }
            foreach(var p in _lines)
            {
                var br = new BrokenLineSaveConfiguration();
                br.FirstId = p.FirstId;
                br.SecondId = p.SecondId;
                br.Points = p.Points;
                sc.Lines.Add(br);
            }
            return sc;
        }
        /// <summary>
        /// Applies saved positions to items matched by Title and saved points to lines matched by
        /// both endpoint ids; entries with no match are skipped, and only the first item with a
        /// given Title is moved.
        /// </summary>
        public void LoadConfig(SaveConfiguration config)
        {
            if(_joinItems.Count == 0)
            {
                return;
            }
            foreach(var p in config.Items)
            {
                var it = JoinItems.FirstOrDefault(pp => pp.Settings["Title"] == p.Title);
                if(it != null)
                {
                    it.X = p.X;
                    it.Y = p.Y;
                    it.DrawThis();
                }
            }
            foreach(var p in config.Lines)
            {
                var line = Lines.FirstOrDefault(pp => pp.FirstId == p.FirstId && pp.SecondId == p.SecondId);
                if(line != null)
                {
                    line.Points = p.Points.ToArray();
                    line.DrawThis();
                }
            }
            // The size is recomputed from the loaded positions, with margins of 20 and 10 instead
            // of the 100 that DrawItems uses.
            Height = Math.Round(_joinItems.Max(p => p.Y + p.Height) + 20);
            Width = Math.Round(_joinItems.Max(p => p.X + p.Width) + 10);
        }
    }
}
