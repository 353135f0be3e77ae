/*
 * Routes one orthogonal connector between two JoinItem points as six vertices joined by five WPF
 * Line segments, drawn on a JoinDesigner canvas with a small dot on each vertex. The constructor
 * lays out a default shape. Build reshapes it from the two items' edges and point indices. Bypass
 * then pushes segments off items and away from the other connectors in the parent's Lines, and
 * MovePoint and MoveLine edit it interactively. Each of these ends in DrawThis, which copies the
 * _points array into the Line objects and re-adds them to the parent's Children. Build and Bypass
 * need Parent set, and Build needs FirstId and SecondId to name points of items in its JoinItems.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using netExtensionLib;

namespace JalvaRel.Circuit.Join
{
    public class BrokenLine
    {
        /// <summary>
        /// Per-connector id: it suffixes each segment's Uid and is the Uid of every vertex dot,
        /// which lets DrawThis find and remove its own dots.
        /// </summary>
        private Guid _id = Guid.NewGuid();
        /// <summary>
        /// Id of the JoinItemPoint where the route starts; Build looks up the owning item by it and
        /// MovePoint matches against it.
        /// </summary>
        private Guid _firstId;
        private Guid _secondId;

        public Guid FirstId
        {
            get => _firstId;
            set => _firstId = value;
        }

        public Guid SecondId
        {
            get => _secondId;
            set => _secondId = value;
        }

        public Guid Id
        {
            get => _id;
            set => _id = value;
        }

        private JoinDesigner _parent;

        public JoinDesigner Parent
        {
            get => _parent;
            set => _parent = value;
        }

        /// <summary>
        /// Six vertices P0..P5 stored as x,y pairs: index 2k is x and 2k+1 is y of vertex k. P0 is
        /// the start, P5 is the end, and segment k joins vertex k to vertex k+1.
        /// </summary>
        private double[] _points = new double[2*6]; //x1,y1,x2,y2...

        public double[] Points
        {
            get => _points;
            set => _points = value;
        }
        
        /// <summary>
        /// Five segments created once in the constructor; later code only moves their endpoints, so
        /// the same Line objects stay in the canvas.
        /// </summary>
        private readonly Line[] _lines = new Line[5];

        public Line[] Lines
        {
            get => _lines;
        }
        
        /// <summary>
        /// Default route: down l1 from the start, across to a column eps right of the end, up to l2
        /// above the end, back across, then down into the end. With the defaults the vertices are
        /// (100,300), (100,330), (300,330), (300,70), (200,70) and (200,100). Nothing is drawn
        /// here, and parent may be null.
        /// </summary>
        public BrokenLine(JoinDesigner parent = null, double x1 = 100, double y1 = 300, double x2 = 200, double y2 = 100, double l1 = 30, double l2 = 30)
        {
            double eps = 100;
            
            _parent = parent;
            _points[0] = x1;
            _points[1] = y1;
            _points[10] = x2;
            _points[11] = y2;
            
            _points[2] = _points[0];
            _points[3] = _points[1] + l1;
            _points[8] = _points[10];
            _points[9] = _points[11] - l2;
            _points[6] = _points[8] + eps;
            _points[7] = _points[9];
            _points[4] = _points[6];
            _points[5] = _points[3];
            
            // Uids are "Line1".."Line5" plus the id; MoveLine identifies a dragged segment by this
            // Uid.
            _lines[0] = new Line()
            {
                X1 = _points[0], Y1 = _points[1], X2 = _points[2], Y2 = _points[3], StrokeThickness = 2, Stroke = Brushes.Black, Uid = "Line1" + _id.ToString()
            };
            _lines[1] = new Line()
            {
                X1 = _points[2], Y1 = _points[3], X2 = _points[4], Y2 = _points[5], StrokeThickness = 2, Stroke = Brushes.Black, Uid = "Line2" + _id.ToString()
            };
            _lines[2] = new Line()
            {
                X1 = _points[4], Y1 = _points[5], X2 = _points[6], Y2 = _points[7], StrokeThickness = 2, Stroke = Brushes.Black, Uid = "Line3" + _id.ToString()
            };
            _lines[3] = new Line()
            {
                X1 = _points[6], Y1 = _points[7], X2 = _points[8], Y2 = _points[9], StrokeThickness = 2, Stroke = Brushes.Black, Uid = "Line4" + _id.ToString()
            };
            _lines[4] = new Line()
            {
                X1 = _points[8], Y1 = _points[9], X2 = _points[10], Y2 = _points[11], StrokeThickness = 2, Stroke = Brushes.Black, Uid = "Line5" + _id.ToString()
            };
        }

        /// <summary>
        /// A start y greater than first.Y marks a bottom point, and an end y exactly equal to
        /// second.Y marks a top point; the reverse pairing is also handled. Each stub length is l1
        /// scaled by the point's index in its edge list, so points on one edge leave at staggered
        /// heights. If either item is missing, it returns without drawing. If no case matches, the
        /// vertices stay as they are and are redrawn.
        /// </summary>
        public void Build(double l1 = 40)
        {
            double l2 = 30;
            
            JoinItem first = _parent.JoinItems.FirstOrDefault(p => p.AllPoints().Any(pp => pp.Id == _firstId));
            JoinItem second = _parent.JoinItems.FirstOrDefault(p => p.AllPoints().Any(pp => pp.Id == _secondId));
            if ((first == null) || (second == null)) return;
            // Start on first's bottom, end on second's top and lower than the start: down from the
            // start, across to the end's x, then down into the end.
            if (_points[1] > first.Y && _points[11] == second.Y && _points[1] < _points[11])
            {
                int n1 = first.BottomPoints.Count;
                int n1Counter = first.BottomPoints.FindIndex(p => p.Id == _firstId);

                int n2 = second.TopPoints.Count;
                int n2Counter = second.TopPoints.FindIndex(p => p.Id == _secondId);
                
                
                // Bottom stubs shrink with index: for n1 = 3 and l1 = 40, index 0 drops 40 and
                // index 2 drops about 13.3.
                l2 = (l1 / n1)*(n1 - n1Counter);
                _points[2] = _points[0];
                _points[3] = _points[1] + l2;
                _points[4] = _points[10];
                _points[5] = _points[3];
                // Top stubs grow with index: for n2 = 2, index 0 rises 20 above the end and index
                // 1 rises 40.
                l2 = (l1 / n2)*(n2Counter+1);
                // P3 and P4 end up equal here, so the fourth segment has zero length and the third
                // runs straight into the fifth.
                _points[6] = _points[4];
                _points[7] = _points[11] - l2;
                _points[8] = _points[6];
                _points[9] = _points[11] - l2;
            }else if (_points[1] > first.Y && _points[11] == second.Y && _points[1] > _points[11])
            {
                // Same sides, but the end lies higher than the start: drop below the start, move a
                // third of the way toward the end's x, climb above the end, then cross over to it.
                int n1 = first.BottomPoints.Count;
                int n1Counter = first.BottomPoints.FindIndex(p => p.Id == _firstId);

                int n2 = second.TopPoints.Count;
                int n2Counter = second.TopPoints.FindIndex(p => p.Id == _secondId);
                
                
                l2 = (l1 / n1)*(n1 - n1Counter);
                _points[2] = _points[0];
                _points[3] = _points[1] + l2;
                // Example: start x 100 and end x 400 put the climbing column at 200.
                l2 = ((_points[10] - _points[0])/3);
                _points[4] = _points[0] + l2;
                _points[5] = _points[3];
                l2 = (l1 / n2)*(n2Counter+1);
                _points[6] = _points[4];
                _points[7] = _points[11] - l2;
                _points[8] = _points[10];
                _points[9] = _points[7];

            }else if (_points[11] > second.Y && _points[1] == first.Y && _points[11] < _points[1])
            {
                // Start on first's top, end on second's bottom and higher than the start. This
                // mirrors the first case, built backwards from the end: the end stub uses the
                // bottom-index rule and the start stub the top-index rule.
                int n2 = second.BottomPoints.Count;
                int n2Counter = second.BottomPoints.FindIndex(p => p.Id == _secondId);
                int n1 = first.TopPoints.Count;
                int n1Counter = first.TopPoints.FindIndex(p => p.Id == _firstId);
                l2 = (l1 / n2)*(n2 - n2Counter);
                _points[8] = _points[10];
                _points[9] = _points[11] + l2;
                _points[6] = _points[0];
                _points[7] = _points[9];
                l2 = (l1 / n1)*(n1Counter+1);
                _points[4] = _points[6];
                _points[5] = _points[1] - l2;
                // P1 and P2 end up equal here, so the second segment has zero length.
                _points[2] = _points[0];
                _points[3] = _points[1] - l2;
                
            }else if (_points[11] > second.Y && _points[1] == first.Y && _points[11] > _points[1])
            {
                // Start on top, end on bottom and lower than the start: mirror of the second case,
                // with the column a third of the way from the end's x back toward the start's x.
                int n2 = second.BottomPoints.Count;
                int n2Counter = second.BottomPoints.FindIndex(p => p.Id == _secondId);
                int n1 = first.TopPoints.Count;
                int n1Counter = first.TopPoints.FindIndex(p => p.Id == _firstId);
                l2 = (l1 / n2)*(n2 - n2Counter);
                _points[8] = _points[10];
                _points[9] = _points[11] + l2;
                l2 = ((_points[0] - _points[10])/3);
                _points[6] = _points[8] + l2;
                _points[7] = _points[9];
                l2 = (l1 / n1)*(n1Counter+1);
                _points[4] = _points[6];
                _points[5] = _points[1] - l2;
                _points[2] = _points[0];
                _points[3] = _points[5];
            }
            else if (_points[1] > first.Y && _points[11] > second.Y)
            {
                // Both points on bottom edges. If the end's x lies strictly inside first's
                // horizontal span, the column goes right of first's right edge, offset by the
                // start drop. Example: X 50, Width 100 and a drop of 20 give a column at x 170.
                if (_points[10] > first.X && _points[10] < first.X + first.Width)
                {
                    int n1 = first.BottomPoints.Count;
                    int n1Counter = first.BottomPoints.FindIndex(p => p.Id == _firstId);

                    int n2 = second.BottomPoints.Count;
                    int n2Counter = second.BottomPoints.FindIndex(p => p.Id == _secondId);
                
                
                    l2 = (l1 / n1)*(n1 - n1Counter);
                    _points[2] = _points[0];
                    _points[3] = _points[1] + l2;
                    _points[4] = first.X + first.Width+ l2;
                    _points[5] = _points[3];
                    l2 = (l1 / n2)*(n2-n2Counter);
                    _points[6] = _points[4];
                    _points[7] = _points[11] + l2;
                    _points[8] = _points[10];
                    _points[9] = _points[7];
                }
                else
                {
                    // Otherwise the column sits halfway between the start x and end x, and the
                    // fourth segment runs below the end by its bottom-index drop.
                    int n1 = first.BottomPoints.Count;
                    int n1Counter = first.BottomPoints.FindIndex(p => p.Id == _firstId);

                    int n2 = second.BottomPoints.Count;
                    int n2Counter = second.BottomPoints.FindIndex(p => p.Id == _secondId);
                
                
                    l2 = (l1 / n1)*(n1 - n1Counter);
                    _points[2] = _points[0];
                    _points[3] = _points[1] + l2;
                    l2 = (_points[10] - _points[0])/2;
                    _points[4] = _points[2] + l2;
                    _points[5] = _points[3];
                    l2 = (l1 / n2)*(n2-n2Counter);
                    _points[6] = _points[4];
                    _points[7] = _points[11] + l2;
                    _points[8] = _points[10];
                    _points[9] = _points[7];

                }

            }
            
            // Reached whenever both items were found, even when no case matched.
            DrawThis();
        }
        
        
        
        
        
        /// <summary>
        /// Three phases. First it moves segments off items they cross. Then, for up to ten passes,
        /// it shifts its own horizontal segments down by eps and its middle vertical right by eps
        /// wherever they come within eps/3 of an overlapping segment of another connector. Finally
        /// it collapses short jogs. Returns without drawing when there is no parent.
        /// </summary>
        public void Bypass(double eps = 15)
        {
            if (_parent == null) return;
            
            bool reBypass = true;
            int cont = 0;
            _parent.JoinItems.SortList(p=> p.X);

            // Each hit overwrites the same coordinates, so when several items are hit, the last
            // matching item in list order decides.
            foreach (JoinItem item in _parent.JoinItems)
            {
                // A middle vertical segment that meets an item's top or bottom edge, touching
                // included, moves to eps right of that item's right edge.
                if ((IntersectionLine_2(item.X, item.X + item.Width,item.Y))||(IntersectionLine_2(item.X, item.X + item.Width,item.Y+item.Height)))
                {
                    _points[4] = item.X + item.Width + eps;
                    _points[6] = item.X +item.Width + eps;
                }

                // The fourth segment is tested only against the item's right edge. On a hit it
                // moves 2*eps above the item when the end lies above the item's top, otherwise
                // 2*eps below its bottom.
                if (IntersectionLine_3(item.Y, item.Y + item.Height, item.X + item.Width))
                {
                    if (_points[11] < item.Y)
                    {
                        _points[9] = item.Y - eps*2;
                        _points[7] = item.Y - eps*2;
                    }
                    else
                    {
                        _points[9] = item.Y + item.Height + eps * 2;
                        _points[7] = item.Y  + item.Height + eps * 2;
                    }
                }

                // Same rule for the second segment, with the side chosen by where the start lies.
                if (IntersectionLine_1(item.Y, item.Y + item.Height, item.X + item.Width))
                {
                    if (_points[1] < item.Y)
                    {
                        _points[3] = item.Y - eps * 2;
                        _points[5] = item.Y  - eps * 2;
                    }
                    else
                    {
                        _points[3] = item.Y + item.Height + eps * 2;
                        _points[5] = item.Y  + item.Height + eps * 2;
                    }
                }
            }

            // Every shift sets reBypass and forces another pass over all other connectors. cont
            // caps the passes at ten, so connectors that keep pushing each other can't loop
            // without end.
            while (reBypass && cont < 10)
            {
                 reBypass = false;
                cont++;
                foreach (BrokenLine item in _parent.Lines.Where(p => p.Id != _id))
                {
                    // These four checks pair the own second and fourth segments with the other
                    // connector's second and fourth. A clash means y values within eps/3 (5 with
                    // the default eps) plus overlapping x ranges; the own segment then moves down
                    // by eps, both ends together, so it stays horizontal.
                    if (Math.Abs(item.Points[3] - _points[3]) < eps / 3 &&  IntersectionParal(item.Points[2], item.Points[4], _points[2], _points[4]))
                    {
                        _points[3] += eps;
                        _points[5] += eps;
                        reBypass = true;
                    }
                    
                    
                    if (Math.Abs(item.Points[7] - _points[3]) < eps / 3 && IntersectionParal(item.Points[6], item.Points[8], _points[2], _points[4]))
                    {
                        _points[3] += eps;
                        _points[5] += eps;
                        reBypass = true;
                    }
                    
                    if (Math.Abs(item.Points[7] - _points[7]) < eps / 3 && IntersectionParal(item.Points[6], item.Points[8], _points[6], _points[8]))
                    {
                        _points[7] += eps;
                        _points[9] += eps;
                        reBypass = true;
                    }
                    if (Math.Abs(item.Points[3] - _points[7]) < eps / 3 && IntersectionParal(item.Points[2], item.Points[4], _points[6], _points[8]))
                    {
                        _points[7] += eps;
                        _points[9] += eps;
                        reBypass = true;
                    }
                    // Vertical clash checks: the own middle segment against the other connector's
                    // middle, first and last segments; on a clash it moves right by eps.
                    if (Math.Abs(item.Points[4] - _points[4]) < eps / 3 && IntersectionParal(item.Points[5], item.Points[7], _points[5], _points[7]))
                    {
                        _points[4] += eps;
                        _points[6] += eps;
                        reBypass = true;
                    }
                    if (Math.Abs(item.Points[0] - _points[4]) < eps / 3 && IntersectionParal(item.Points[1], item.Points[3], _points[5], _points[7]))
                    {
                        _points[4] += eps;
                        _points[6] += eps;
                        reBypass = true;
                    }
                    if (Math.Abs(item.Points[8] - _points[4]) < eps / 3 && IntersectionParal(item.Points[9], item.Points[11], _points[5], _points[7]))
                    {
                        _points[4] += eps;
                        _points[6] += eps;
                        reBypass = true;
                    }
                }
            }
            
            // Each product is negative when one value lies strictly between the other two, so this
            // asks whether the y span of the start leg and that of the end leg overlap.
            if (
                (_points[3] - _points[9])*(_points[1] - _points[9]) < 0 ||
                (_points[3] - _points[11])*(_points[1] - _points[11]) < 0 ||
                (_points[11] - _points[3])*(_points[9] - _points[3]) < 0 ||
                (_points[11] - _points[1])*(_points[9] - _points[1]) < 0)
            {
                // Giving the second segment the fourth's y makes the middle vertical zero length;
                // the next branch does the same from the other side.
                if (Math.Abs(_points[2] - _points[4]) < eps)
                {
                    _points[3] = _points[7]; 
                    _points[5] = _points[7];
                }
                else if (Math.Abs(_points[4] - _points[8]) < eps)
                {
                    _points[7] = _points[5]; 
                    _points[9] = _points[5];
                }
            }

            // A middle vertical shorter than eps is moved onto the end leg's x if that x lies
            // strictly between the start leg and the column. Otherwise it moves onto the start
            // leg's x if that lies strictly between the end leg and the column, merging the jog
            // into a leg.
            if (Math.Abs(_points[7] - _points[5]) < eps)
            {
                if ((_points[4] - _points[8])*(_points[2] - _points[8]) < 0)
                {
                    _points[6] = _points[8];
                    _points[4] = _points[8];
                }else if ((_points[8] - _points[2])*(_points[6] - _points[2]) < 0)
                {
                    _points[4] = _points[2];
                    _points[6] = _points[2];
                }
                
            }
            
            DrawThis();
        }
        
        
        /// <summary>
        /// Both branches run if start and end share an id; an id matching neither leaves the route
        /// unchanged and undrawn.
        /// </summary>
        public void MovePoint(Guid id, double x1, double y1)
        {
            if (FirstId == id)
            {
                MoveFirstPoint(x1, y1);
            }

            if (SecondId == id)
            {
                MoveSecondPoint(x1, y1);
            }
        }
        
        

        /// <summary>
        /// Keeps the start stub length, the end stub length and the column's offset from the end,
        /// and restores the constructor's five-segment form. Example: P0 (100,300) with P1 y 330
        /// moved to (120,310) gives P1 (120,340).
        /// </summary>
        private void MoveFirstPoint(double x1, double y1)
        {
            double dl1 = _points[3] - _points[1];
            double dl2 = _points[6] - _points[8];
            double dl3 = _points[11] - _points[9];
            
            _points[0] = x1;
            _points[1] = y1;

            _points[2] = _points[0];
            _points[3] = _points[1] + dl1;
            _points[8] = _points[10];
            _points[9] = _points[11] - dl3;
            _points[6] = _points[8] + dl2;
            _points[7] = _points[9];
            _points[4] = _points[6];
            _points[5] = _points[3];
            DrawThis();
        }

        /// <summary>
        /// dl2 is taken after P4 has moved to the new end x, so the column x in _points[6] keeps
        /// its old value instead of following the end.
        /// </summary>
        private void MoveSecondPoint(double x2, double y2)
        {
            double dl1 = _points[3] - _points[1];
            double dl3 = _points[11] - _points[9];
            
            _points[10] = x2;
            _points[11] = y2;
            
            _points[2] = _points[0];
            _points[3] = _points[1] + dl1;
            _points[8] = _points[10];
            _points[9] = _points[11] - dl3;
            
            double dl2 = _points[6] - _points[8];
            _points[6] = _points[8] + dl2;
            _points[7] = _points[9];
            _points[4] = _points[6];
            _points[5] = _points[3];
            DrawThis();
        }

        /// <summary>
        /// Copies vertices k and k+1 into segment k; after construction, this is where the Line
        /// objects get their coordinates.
        /// </summary>
        private void RebuildLines()
        {
            _lines[0].X1 = _points[0];
            _lines[0].Y1 = _points[1];
            _lines[0].X2 = _points[2];
            _lines[0].Y2 = _points[3];
            
            _lines[1].X1 = _points[2];
            _lines[1].Y1 = _points[3];
            _lines[1].X2 = _points[4];
            _lines[1].Y2 = _points[5];
            
            _lines[2].X1 = _points[4];
            _lines[2].Y1 = _points[5];
            _lines[2].X2 = _points[6];
            _lines[2].Y2 = _points[7];
            
            _lines[3].X1 = _points[6];
            _lines[3].Y1 = _points[7];
            _lines[3].X2 = _points[8];
            _lines[3].Y2 = _points[9];
            
            _lines[4].X1 = _points[8];
            _lines[4].Y1 = _points[9];
            _lines[4].X2 = _points[10];
            _lines[4].Y2 = _points[11];
        }

        /// <summary>
        /// Drags one segment, matched by Uid: the second and fourth move vertically to y and the
        /// middle one horizontally to x, so each stays axis-aligned. The first and last segments,
        /// or any other line, return without a redraw.
        /// </summary>
        public void MoveLine(Line line, double x, double y)
        {
            if (_lines[1].Uid == line.Uid)
            {
                _points[3] = y;
                _points[5] = y;
            }else if (_lines[2].Uid == line.Uid)
            {
                _points[4] = x;
                _points[6] = x;
            }else if (_lines[3].Uid == line.Uid)
            {
                _points[7] = y;
                _points[9] = y;
            }
            else
            {
                return;
            }
            DrawThis();
        }
        
        /// <summary>
        /// Lines are refreshed even without a parent, so they always match Points; only the canvas
        /// work needs a parent.
        /// </summary>
        public void DrawThis()
        {
            RebuildLines();

            if (_parent == null) return;
            
            foreach (Line line in _lines)
            {
                // Removing before adding keeps one copy of each line in Children and moves it to
                // the end, so it draws on top.
                _parent.Children.Remove(line);
                _parent.Children.Add(line);
            }
           
            // ToArray takes a snapshot, so removing from Children doesn't alter the sequence being
            // enumerated.
            foreach (Ellipse ell in _parent.Children.OfType<Ellipse>().Where(p => p.Uid == _id.ToString()).ToArray())
            {
                _parent.Children.Remove(ell);
            }
            
            // One dot per vertex for i = 0, 2, ..., 10; each 5x5 dot is centred on its vertex by
            // subtracting half its size.
            for (int i = 0; i < 11; i = i + 2)
            {
                Ellipse ell = new Ellipse()
                {
                    Fill = Brushes.Black, Width = 5, Height = 5, Uid = _id.ToString(), Stroke = Brushes.White, StrokeThickness = 1
                };
                Canvas.SetLeft(ell, _points[i] - ell.Width / 2);
                Canvas.SetTop(ell, _points[i+1] - ell.Height / 2);
                _parent.Children.Add(ell);
            }
        }
        
        

        /// <summary>
        /// Strict crossing test: v1 and v2 place a's endpoints on either side of line b, and v3 and
        /// v4 do the same for b against a. Touching or collinear segments give a zero product and
        /// return false.
        /// </summary>
        private bool Intersection(double ax1, double ay1, double ax2, double ay2,
            double bx1, double by1, double bx2, double by2)
        {
            double v1, v2, v3, v4;
            v1 = (bx2 - bx1) * (ay1 - by1) - (by2 - by1) * (ax1 - bx1);
            v2 = (bx2 - bx1) * (ay2 - by1) - (by2 - by1) * (ax2 - bx1);
            v3 = (ax2 - ax1) * (by1 - ay1) - (ay2 - ay1) * (bx1 - ax1);
            v4 = (ax2 - ax1) * (by2 - ay1) - (ay2 - ay1) * (bx2 - ax1);
            return (v1 * v2 < 0) && (v3 * v4 < 0);
        }
        
        /// <summary>
        /// True when the middle vertical (x = _points[4], y from _points[5] to _points[7]) meets
        /// the horizontal edge at y spanning x1..x2, endpoints included.
        /// </summary>
        private bool IntersectionLine_2(double x1, double x2, double y)
        {
            return (_points[4] - x1) * (_points[4] - x2) <= 0 && (y-_points[5]) * (y-_points[7]) <= 0; 
        }
        
        /// <summary>
        /// Same test for the second segment (y = _points[3], x from _points[2] to _points[4])
        /// against a vertical edge at x spanning y1..y2.
        /// </summary>
        private bool IntersectionLine_1(double y1, double y2, double x)
        {
            return (_points[3] - y1) * (_points[3] - y2) <= 0 && (x-_points[2]) * (x-_points[4]) <= 0; 
        }
        
        /// <summary>
        /// Same test for the fourth segment, using P4's y and the x range from P3 to P4.
        /// </summary>
        private bool IntersectionLine_3(double y1, double y2, double x)
        {
            return (_points[9] - y1) * (_points[9] - y2) <= 0 && (x-_points[6]) * (x-_points[8]) <= 0; 
        }
        
        /// <summary>
        /// True when an endpoint of one interval lies strictly inside the other. Example: [0,10]
        /// and [5,20] give (5-10)*(20-10) = -50, so true. Identical intervals, or intervals
        /// touching end to end, give only zero or positive products, so false.
        /// </summary>
        private bool IntersectionParal(double x11, double x12, double x21, double x22)
        {
            if ((x21 - x11) * (x22 - x11) < 0) return true;
            if ((x21 - x12) * (x22 - x12) < 0) return true;
            if ((x11 - x21) * (x12 - x21) < 0) return true;
            if ((x11 - x22) * (x12 - x22) < 0) return true;
            return false;
        }
    }
}
