/*
 * A ContentControl placed on a JoinDesigner canvas at its own X and Y, with connection points
 * spread evenly along its top and bottom edges. Points are stored relative to the item. DrawThis
 * positions the control, removes stub lines drawn earlier, and draws a 15-unit stub outward from
 * each point not marked Connect. BrokenLine finds items through AllPoints and reads the edge
 * lists, in order, to stagger its stubs.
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
   
    public class JoinItem: ContentControl
    {
        private SettingsCollection _settings = new SettingsCollection();
        public SettingsCollection Settings
        {
            get => _settings;
            set => _settings = value;
        }

        private int _position = 0;
        public int Position
        {
            get => _position;
            set => _position = value;
        }

        private Guid _id = Guid.NewGuid();
        public Guid Id
        {
            get => _id;
            set => _id = value;
        }
        
        /// <summary>
        /// Canvas position, held in a field and applied only by DrawThis; setting X or Y alone
        /// doesn't move the control.
        /// </summary>
        private double _x = 0;
        public double X
        {
            get => _x;
            set => _x = value;
        }

        private double _y = 0;
        public double Y
        {
            get => _y;
            set => _y = value;
        }

        private readonly List<JoinItemPoint> _bottomPoints = new List<JoinItemPoint>();

        public List<JoinItemPoint> BottomPoints
        {
            get => _bottomPoints;
        }

        private readonly List<JoinItemPoint> _topPoints = new List<JoinItemPoint>();

        public List<JoinItemPoint> TopPoints
        {
            get => _topPoints;
        }

        /// <summary>
        /// Adds a point on the bottom edge (Y = Height) and respaces all bottom points to
        /// Width*(i+1)/(n+1). With Width 120 and three points, they land at 30, 60 and 90. Width
        /// and Height are read at call time, so later resizing doesn't move existing points.
        /// </summary>
        public Guid AddBottomPoint(Guid id, Guid? connectionId)
        {
            JoinItemPoint point = new JoinItemPoint { Id = id, ConnectionId = connectionId };
            point.Y = Height;
            _bottomPoints.Add(point);
            for (int i = 0, n = _bottomPoints.Count(); i < n; i++)
            {
                _bottomPoints[i].X = (i + 1) * Width / (n + 1);
            }

            return point.Id;
        }
        
        /// <summary>
        /// Top-edge counterpart of AddBottomPoint, with Y = 0.
        /// </summary>
        public Guid AddTopPoint(Guid id, Guid? connectionId)
        {
            JoinItemPoint point = new JoinItemPoint { Id = id, ConnectionId = connectionId};
            point.Y = 0;
            _topPoints.Add(point);
            for (int i = 0, n = _topPoints.Count(); i < n; i++)
            {
                _topPoints[i].X = (i + 1) * Width / (n + 1);
            }

            return point.Id;
        }
        
        
        private JoinDesigner _jparent;

        public JoinDesigner JParent
        {
            get => _jparent;
            set => _jparent = value;
        }

        /// <summary>
        /// Draws nothing without a parent or without content.
        /// </summary>
        public void DrawThis()
        {
            if (_jparent == null) return;
            if (this.Content == null) return;
            
            Canvas.SetTop(this, _y);
            Canvas.SetLeft(this, _x);
            // Removing then adding keeps a single copy and brings the item to the top of the
            // canvas.
            _jparent.Children.Remove(this);
            _jparent.Children.Add(this);
           
            foreach (JoinItemPoint point in AllPoints())
            {
                // Old stubs are found by a Uid equal to the point's Id; only the first match per
                // point is removed.
                Line line = _jparent.Children.OfType<Line>().FirstOrDefault(p => p.Uid == point.Id.ToString());
                if (line != null)
                {
                    _jparent.Children.Remove(line);
                }
            }
            
            // Top stubs run 15 up from the point and bottom stubs 15 down, placed in canvas
            // coordinates by adding the item's X and Y.
            foreach (JoinItemPoint point in _topPoints.Where(p => !p.Connect))
            {
                Line newline = new Line(){
                    X1 = _x + point.X,
                    X2 = _x + point.X,
                    Y1 = point.Y + _y,
                    Y2 = point.Y + _y - 15,
                    Stroke = Brushes.Black,
                    StrokeThickness = 2,
                    Uid = point.Id.ToString()
                };
                _jparent.Children.Add(newline);
            }
            
        
            foreach (JoinItemPoint point in _bottomPoints.Where(p => !p.Connect))
            {
                Line newline = new Line(){
                    X1 = _x + point.X,
                    X2 = _x + point.X,
                    Y1 = point.Y + _y,
                    Y2 = point.Y + _y + 15,
                    Stroke = Brushes.Black,
                    StrokeThickness = 2,
                    Uid = point.Id.ToString()
                };
                _jparent.Children.Add(newline);
            }
           
        }

        /// <summary>
        /// Bottom points first, then top, in a new list: changing the list leaves the item's own
        /// lists alone, though the point objects are shared.
        /// </summary>
        public List<JoinItemPoint> AllPoints()
        {
            List<JoinItemPoint> list = new List<JoinItemPoint>();
            if (_bottomPoints != null)
            {
                list.AddRange(_bottomPoints);
            }

            if (_topPoints != null)
            {
                list.AddRange(_topPoints);
            }

            return list;
        }
    }
}
