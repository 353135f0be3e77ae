/*
 * Represents one node in a route's point tree, linked upward to its parent point and to the owning
 * route, and holding child points and a parameter list. The upward links let a node rebuild its
 * slash-joined path on demand, with or without the route name in front. The children let it create
 * missing nodes along a path and enumerate leaves or all nodes depth first. Setters raise change
 * notifications, but Opacity is derived from the owner's saved flag, so the owner calls
 * ResetOpacity across the tree when that flag changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace JalvaRel.Server.Routes
{
    public class RoutePoint : INotifyPropertyChanged
    {
        private int _order;
        private int _index;
        private string _name;
        private int _from;
        private int _to;

        private readonly ObservableCollection<RoutePoint> _subs = new ObservableCollection<RoutePoint>();

        private RoutePointParamList _parameters = new RoutePointParamList();


        public RoutePoint(Route owner, RoutePoint pointOwner)
        {
            Owner = owner;
            PointOwner = pointOwner;
        }

        public int Order
        {
            get => _order;
            set
            {
                _order = value;
                OnPropertyChanged("Order");
            }
        }


        public int Index
        {
            get => _index;
            internal set
            {
                _index = value;
            }
        }
        
        /// <summary>
        /// Each call handles one path segment, matching children by exact name and adding a missing
        /// one; once index passes the end, the current node is the target. A new child is given
        /// Index pIndex, not its depth.
        /// </summary>
        public RoutePoint CheckPoint(string[] path, int index, int pIndex)
        {
            if (index >= path.Length)
                return this;

            var pt = Subs.FirstOrDefault(s => s.Name == path[index]);
            if (pt == null)
            {
                pt = new RoutePoint(Owner, this)
                {
                    Name = path[index],
                    Index = pIndex
                };
                Subs.Add(pt);
            }
            return pt.CheckPoint(path, index + 1, pIndex);
        }

        /// <summary>
        /// Yields only leaves: a node yields itself only when it has no children, then recurses, so
        /// internal nodes are skipped.
        /// </summary>
        public IEnumerable<RoutePoint> GetInternalPoints()
        {
            if (Subs.Count == 0)
                yield return this;

            foreach (var s in _subs)
                foreach (var item in s.GetInternalPoints())
                    yield return item;
        }

        /// <summary>
        /// Collects names from this node up to the root point and finally the route name, so the
        /// list comes out in reverse order.
        /// </summary>
        private void GetPath(List<string> path)
        {
            path.Add(Name);
            if(PointOwner != null)
                PointOwner.GetPath(path);
            else
                path.Add(Owner.Name);
        }

        private void GetPointPath(List<string> path)
        {
            path.Add(Name);           
            if (PointOwner != null)
                PointOwner.GetPointPath(path);
        }

        /// <summary>
        /// Reverses the upward walk, e.g. route R with point A containing B gives "R/A/B" for B.
        /// </summary>
        public string Path
        {
            get
            {
                List<string> path = new List<string>();
                GetPath(path);
                path.Reverse();
                return string.Join("/", path);

            }
        }
        
        /// <summary>
        /// Same walk without the route name, so B gives "A/B"; SameRoute compares leaves by this
        /// value.
        /// </summary>
        public string ActualName
        {
            get
            {
                List<string> path = new List<string>();
                GetPointPath(path);
                path.Reverse();
                return string.Join("/", path);
            }
        }

        /// <summary>
        /// Pre-order walk: each node, internal ones included, comes before its children.
        /// </summary>
        public IEnumerable<RoutePoint> GetAllInternalPoints()
        {
            yield return this;

            foreach (var s in _subs)
                foreach (var item in s.GetAllInternalPoints())
                    yield return item;
        }

        public RoutePoint PointOwner { get; private set; }
        public ObservableCollection<RoutePoint> Subs
        {
            get => _subs;
        }

        /// <summary>
        /// Raises Opacity on this node and all descendants, since their value depends on the owner
        /// and no setter here fires for it.
        /// </summary>
        internal void ResetOpacity()
        {
            OnPropertyChanged("Opacity");

            foreach (var sub in _subs)
                sub.ResetOpacity();
        }

        public RoutePointParamList Parameters
        {
            get => _parameters; set
            {
                _parameters = value;
                OnPropertyChanged("Parameters");
            }
        }

        

        public double Opacity => Owner.IsSaved ? 1 : 0.5;

        public Route Owner { get; private set; }

        public string Name {
            get => _name; set
            {
                _name = value;
                OnPropertyChanged("Name");
            }
        }

        public int From
        {
            get => _from; set
            {
                _from = value;
                OnPropertyChanged("From");
            }
        }
        public int To
        {
            get => _to; set
            {
                _to = value;
                OnPropertyChanged("To");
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
            return Path;
        }

        public object Tag { get; set; }
    }
}
