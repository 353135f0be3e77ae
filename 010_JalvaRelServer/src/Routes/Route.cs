/*
 * Holds one route as a tree of named points and raises change notifications for bound views.
 * Points are created along slash-split paths through CheckPoint, which reuses existing nodes by
 * name, and the tree can be walked for its leaves or for every node. The saved flag drives the
 * derived CanAdd and Opacity values. Each point reads its Opacity from this owner, so changing the
 * flag also makes every point re-raise its own notification.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace JalvaRel.Server.Routes
{
    public class Route : INotifyPropertyChanged
    {
        private bool _isSaved;
        private int _index;
        private string _name;

        private ObservableCollection<RoutePoint> _points = new ObservableCollection<RoutePoint>();

        public bool IsSaved
        {
            get
            {
                return _isSaved;
            }
            set
            {
                _isSaved = value;
                OnPropertyChanged("CanAdd");
                OnPropertyChanged("Name");
                OnPropertyChanged("Opacity");

                foreach (var point in _points)
                    point.ResetOpacity();
            }
        }

        /// <summary>
        /// Yields the leaves of the tree depth first; the filter keeps only points with no
        /// children.
        /// </summary>
        public IEnumerable<RoutePoint> GetLiaves() => GetInternalPoints().Where(p => p.Subs.Count == 0);

        /// <summary>
        /// Finds or creates the top-level point named by path[0], then lets it walk the rest; e.g.
        /// ["A","B"] reuses or adds A, then B under A, and returns B. Every point created on the
        /// way gets Index pIndex.
        /// </summary>
        public RoutePoint CheckPoint(string[] path, int pIndex)
        {
            var pt = Points.FirstOrDefault(s => s.Name == path[0]);
            if(pt == null)
            {
                pt = new RoutePoint(this, null)
                {
                    Name = path[0],
                    Index = pIndex
                };
                Points.Add(pt);
            }

            return pt.CheckPoint(path, 1, pIndex);
        }

        /// <summary>
        /// Two routes count as the same when they have equal names, equal counts of top-level
        /// points and the same sorted list of leaf paths; parameters are not compared.
        /// </summary>
        public bool SameRoute(Route other)
        {
            if (Name != other.Name)
                return false;

            if (Points.Count != other.Points.Count)
                return false;

            return GetLiaves().Select(l => l.ActualName).OrderBy(n => n).SequenceEqual(other.GetLiaves().Select(l => l.ActualName).OrderBy(n => n));
        }

        public IEnumerable<RoutePoint> GetInternalPoints() => 
            Points.SelectMany(p => p.GetInternalPoints());


        public IEnumerable<RoutePoint> GetAllInternalPoints() =>
            Points.SelectMany(p => p.GetAllInternalPoints());

        public bool CanAdd => !_isSaved;
        public double Opacity => _isSaved ? 1 : 0.5;


        public int Index { get => _index;
            internal set
            {
                _index = value;
            }
        }

        public string Name { get => _name; set {
                _name = value;
                OnPropertyChanged("Name");
            } }
        public ObservableCollection<RoutePoint> Points
        {
            get => _points; set
            {
                _points = value;
                OnPropertyChanged("Points");
            }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises this object's PropertyChanged event.
        /// </summary>
        /// <param name="propertyName">The property that has a new value.</param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion // INotifyPropertyChanged Members


        public override string ToString()
        {
            return Name;
        }
    }
}
