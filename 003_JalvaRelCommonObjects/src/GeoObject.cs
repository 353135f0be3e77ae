/*
 * Models a node of the object tree. Each GeoObject knows its Owner, and its child objects and
 * devices are loaded from DataSourceAdapter.Current on first access and kept in private
 * collections. Naming and lookup helpers walk up through Owner or down through Children and
 * Devices recursively, so calling them can trigger those loads. Virtual devices listed by id are
 * cloned from anywhere under the roots into this object's device list when that list is built.
 * DropDevices clears the device lists so they are rebuilt on next use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using JalvaRel.CommonObjects.Database;
using JalvaRel.CommonInterfaces;

namespace JalvaRel.CommonObjects
{
    public sealed class GeoObject : BaseDbObject
    {
        #region Private Fields

        private DbItemCollection<GeoObject> _children;
        private DbItemCollection<Device> _devices;
        /// <summary>
        /// Starts as an empty list, so Settings is never null unless null is assigned.
        /// </summary>
        private List<GeoObjectSetting> _settings = new List<GeoObjectSetting>();
        /// <summary>
        /// Defaults to true. The property raises a change notification only when the value actually
        /// changes.
        /// </summary>
        private bool _isCheckedMessageFilter = true;
        private string _type;
        private string _description;

        #endregion

        #region ctor

        public GeoObject(GeoObject owner)
        {
            Owner = owner;
        }


        /// <summary>
        /// Возвращает рабочую зону-центр.
        /// </summary>
        public GeoObject Root()
        {
            // Recurses through Owner until it reaches an object without one, which is returned; a
            // top object returns itself.
            if (Owner != null)
            {
                return Owner.Root();
            }
            return this;
        }

        /// <summary>
        /// Возвращает полное имя объекта.
        /// </summary>
        /// <param name="includeTop">Если False - верхняя сущность (рабочая зона/центр) игнорируется.</param>
        /// <param name="reverse">True - будет обратный порядок - от дочернего к родительскому.</param>
        public string GetFullPath(bool includeTop = true, bool reverse = false)
        {
            // Example for Center > Area > Site, called on Site: the default gives
            // "Center/Area/Site", reverse gives "Site/Area/Center", and includeTop false gives
            // "Area/Site".
            return GetFullPath(string.Empty, includeTop, reverse);
        }
        string GetFullPath(string name, bool includeTop, bool reverse)
        {
            string text = Name;
            if (!string.IsNullOrEmpty(name))
            {
                if (reverse)
                    text = name + "/" + text;
                else
                    text += "/" + name;
            }
            if (Owner == null)
                return text;

            // An owner that has no owner is the top object, so its name is left out here. Called
            // on the top object itself, its own name is still returned by the check above.
            if (!includeTop && Owner.Owner == null)
                return text;

            return Owner.GetFullPath(text, includeTop, reverse);
        }

        public string GetNameAt(int index)
        {
            // Returns the names from this object up to its ancestor index levels above, joined
            // top-down. Site.GetNameAt(1) gives "Area/Site", and index 0 gives just Name. An index
            // beyond the top gives the path up to the top.
            return GetNameAt(index, 0, null);
        }

        public string GetNameAt(int index, int currentIndex, string name)
        {
            if (index == 0)
                return Name;
            if (string.IsNullOrEmpty(name))
                name = Name;
            else
                name = Name + "/" + name;
            if (currentIndex == index)
                return name;
            currentIndex++;
            if (Owner != null)
                return Owner.GetNameAt(index, currentIndex, name);
            return name;
        }

        #endregion

        #region Properties

        public List<GeoObjectSetting> Settings
        {
            get { return _settings; }
            set
            {
                _settings = value;
                // Notifies on every assignment, even when the same list is assigned again.
                OnPropertyChanged("Settings");
            }
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Checks this object first, then each owner upward, and returns null if no object on the
        /// way has the type. The comparison is an exact string match.
        /// </summary>
        public static GeoObject GetFirstObjectByType(GeoObject obj, string type)
        {
            if (obj.Type == type)
            {
                return obj;
            }
            if (obj.Owner != null)
            {
                return GetFirstObjectByType(obj.Owner, type);
            }
            return null;
        }

        public void DropDevices()
        {
            // Only the device cache is cleared. The next read of Devices reloads from the adapter
            // and clones the virtual devices again.
            this._devices = null;
            // Recurses only into children that are already loaded, so it never triggers a child
            // load.
            if (_children != null)
            {
                foreach (var ch in _children)
                {
                    ch.DropDevices();
                } 
            }
           
        }
        #endregion
        #region Public Methods
        public bool IsCheckedMessageFilter
        {
            get
            {
                return _isCheckedMessageFilter;
            }
            set
            {
                if (_isCheckedMessageFilter != value)
                {
                    _isCheckedMessageFilter = value;
                    OnPropertyChanged("IsCheckedMessageFilter");
                }
            }
        }

        public void SetIScheckedToDevice(bool value)
        {
            if (this.IsChecked != value)
            {
                this.IsChecked = value;
            }
            // Reading Devices and Children here loads them from the adapter if they are not yet
            // loaded.
            foreach (var item in Devices)
            {
                item.IsChecked = value;
            }
            foreach (var item in Children)
            {
                item.SetIScheckedToDevice(value);
            }
        }

        public string GetPath()
        {
            string path = Name;
            if (Owner != null)
            {
                // Gives the same result as GetFullPath with its defaults: names from the top down,
                // separated by slashes.
                path = string.Format("{0}/{1}", Owner.GetPath(), path);
            }
            return path;
        }

        public Signal FindSignal(int id)
        {
            foreach (var d in GetInternalDevices())
            {
                // Looks only at the children of each device's children, not at deeper levels.
                // Devices are scanned in GetInternalDevices order, and the first match wins.
                var signal = d.Children.SelectMany(c => c.Children).FirstOrDefault(s => s.Id == id);
                if (signal != null)
                    return signal;
            }
            return null;
        }

        public IEnumerable<GeoObject> GetInternalObjects()
        {
            // Lazy pre-order walk: this object first, then each child's subtree. Children are
            // loaded as the enumeration reaches them.
            yield return this;
            foreach (GeoObject item in this.Children)
            {
                foreach (var io in item.GetInternalObjects())
                {
                    yield return io;
                }
            }
        }

        public IEnumerable<GeoObject> GetInternalObjectWithDevices()
        {
            // Objects without devices are not yielded, but their children are still visited.
            if (Devices != null && Devices.Any())
                yield return this;
            foreach (GeoObject item in Children)
            {
                foreach (var io in item.GetInternalObjectWithDevices())
                {
                    yield return io;
                }
            }
        }

        public IEnumerable<Device> GetInternalDevices()
        {
            // Own devices come before those of children, giving a depth-first order. Virtual
            // device clones are included because they sit in Devices.
            foreach (Device item2 in this.Devices)
            {
                yield return item2;
            }
            foreach (GeoObject item in this.Children)
            {
                foreach (var d in item.GetInternalDevices())
                {
                    yield return d;
                }
            }
        }
        public List<GeoObject> GetByType(string type)
        {
            var res = new List<GeoObject>();
            // A matching object is returned without searching below it, so objects of the same
            // type nested under a match are left out.
            if (Type == type)
            {
                res.Add(this);
            }
            else
            {
                foreach (GeoObject item in this.Children)
                {
                    res.AddRange(item.GetByType(type));
                }
            }
            return res;
        }
        public GeoObject GetById(long id)
        {
            // Searches depth-first and returns the first object found with the id, or null.
            if (Id == id)
            {
                return this;
            }

            foreach (GeoObject item in this.Children)
            {
                var t = item.GetById(id);
                if (t != null)
                    return t;
            }
            return null;
        }
        public void SetChildren(IEnumerable<GeoObject> objects)
        {
            // Replaces the children wholesale. Because the field is then set, Children no longer
            // queries the adapter for this object.
            _children = new DbItemCollection<GeoObject>(objects, true, null);
        }
        public IEnumerable<Device> GetDeviceByType(string type)
        {
            // Unlike GetByType, this collects matches from this object and from every descendant.
            var res = new List<Device>();
            if (Devices != null)
            {
                res.AddRange(from d in Devices
                             where d.Type == type
                             select d);
            }
            if (Children != null)
            {
                foreach (var item in Children)
                {
                    res.AddRange(item.GetDeviceByType(type));
                }
            }
            return res;
        }

        public bool HasTrendGroups
        {
            get
            {
                // True when any descendant object or own device has trend groups. Children are
                // checked first, which can load the whole subtree before any device is examined.
                if (!Children.Any(c => c.HasTrendGroups))
                    return Devices.Any(s => s.HasTrendGroups);
                return true;
            }
        }

        #endregion

        #region Model

        public GeoObject Owner { get; set; }
        public void AdChild(GeoObject child)
        {
            // Adds to the collection field directly, so Children must have been read, or
            // SetChildren called, beforehand; otherwise the field is still null.
            _children.Add(child);
        }

        public IEnumerable<GeoObject> Children
        {
            get
            {
                if (_children == null)
                {
                    // Loaded from the adapter on first read and cached in the field from then on;
                    // only SetChildren replaces it.
                    _children = new DbItemCollection<GeoObject>(DataSourceAdapter.Current.GetChildObjects(this), false, null);
                }
                return _children;
            }
        }

        IEnumerable<GeoObject> EnumerateRoot()
        {
            try
            {
                // If the adapter throws, the method falls back to this object's own top object as
                // the only root.
                return DataSourceAdapter.Current.GetRootObjects();
            }
            catch
            {
                return new[] { GetRoot(this) };
            }
        }

        public IEnumerable<Device> Devices
        {
            get
            {
                if (_devices == null)
                {
                    // The field is set before virtual devices are resolved. If the root search
                    // reaches this same instance, its Devices returns the partly built list
                    // instead of starting another build.
                    _devices = new DbItemCollection<Device>(DataSourceAdapter.Current.GetDevices(this), false, sortUniqueNumber);
                    if (_virtualDevices.Count > 0)
                    {
                        var roots = EnumerateRoot();
                        if (roots != null)
                        {
                            var allDevices = roots.SelectMany(r => r.GetInternalDevices()).ToArray();
                            // Each virtual id is matched against device Id, and ids with no match
                            // are skipped. Each match is cloned via Clone(this), marked virtual
                            // and appended.
                            foreach (var vid in _virtualDevices)
                            {
                                var device = allDevices.FirstOrDefault(d => d.Id == vid);
                                if (device != null)
                                {
                                    var nd = device.Clone(this);
                                    nd.IsVirtual = true;
                                    _devices.Add(nd);
                                }
                            }
                        }
                    }
                }
                return _devices;
            }
        }

        public GeoObject GetRoot(GeoObject child)
        {
            // Walks up from child to the object that has no Owner; a null child gives null. The
            // result does not depend on the instance this is called on.
            if (child != null)
            {
                if (child.Owner == null)
                    return child;

                return GetRoot(child.Owner);
            }
            return null;
        }


        List<uint> _virtualDevices = new List<uint>();
        /// <summary>
        /// Ids of devices to mirror here. The list is read only when Devices is built, so later
        /// changes need DropDevices before they take effect.
        /// </summary>
        public List<uint> VirtualDevices { get => _virtualDevices; set => _virtualDevices = value; }

        public override IEnumerable<ExtendedValue> GetValues()
        {
            // Values are queried by this object's Id with QueryOption.ByObject.
            return DataSourceAdapter.Current.GetValues(Id, QueryOption.ByObject);
        }

        public System.Collections.IEnumerable All
        {
            get
            {
                // Yields child objects first, then devices, as an untyped sequence.
                foreach (var x in Children)
                {
                    yield return x;
                }
                foreach (var x in Devices)
                {
                    yield return x;
                }
            }
        }
        #endregion

        /// <summary>
        /// Ordering key passed to the device collection, taken from DeviceUniqueNumber cast to int.
        /// </summary>
        System.Func<Device, int> sortUniqueNumber = (x) => (int)x.DeviceUniqueNumber;

        public GeoObject FirstSubdivisionFromThis()
        {
            // Returns the nearest object upward, starting with itself, whose type is SUBDIVISION.
            // If there is none, the top object is returned rather than null.
            if (this.IsDivision)
                return this;
            if (this.Owner != null)
                return this.Owner.FirstSubdivisionFromThis();
            return this;
        }

        public bool IsDivision
        {
            // Exact, case-sensitive comparison of the type string.
            get { return this._type == "SUBDIVISION"; }
        }

        public string Type { get => _type; set => _type = value; }
        [XmlIgnore]
        public bool IsBlank
        {
            get { return _type == "BLANK"; }
        }
        /// <summary>
        /// Recomputed on every read by walking up the owners.
        /// </summary>
        public string Path => GetPath();

        public string Description { get => _description; set => _description = value; }

        public override string ToString()
        {
            return Name;
        }
   }
}
