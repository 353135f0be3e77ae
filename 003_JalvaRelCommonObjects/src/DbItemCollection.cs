using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace JalvaRel.CommonObjects
{
    /// <summary>
    /// Observable list of data-source objects, optionally kept ordered by a key and free of
    /// duplicate ids.
    /// </summary>
    [Serializable]
    public class DbItemCollection<T> : IEnumerable<T>, INotifyCollectionChanged where T : BaseDbObject
    {
        private readonly List<T> _items = new List<T>();
        private readonly bool _unique;
        private readonly Func<T, int> _sortKey;

        [field: NonSerialized]
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <param name="unique">True: an item whose Id is already held is not added again.</param>
        public DbItemCollection(bool unique)
            : this(null, unique, null)
        {
        }

        public DbItemCollection(IEnumerable<T> items, bool unique)
            : this(items, unique, null)
        {
        }

        /// <param name="items">Initial items; null gives an empty collection.</param>
        /// <param name="sortKey">When given, items are kept in ascending order of this key.</param>
        public DbItemCollection(IEnumerable<T> items, bool unique, Func<T, int> sortKey)
        {
            _unique = unique;
            _sortKey = sortKey;
            if (items != null)
            {
                foreach (var item in items)
                {
                    if (!_unique || GetElementById(item.Id) == null)
                        _items.Add(item);
                }
                if (_sortKey != null)
                {
                    var sorted = _items.OrderBy(_sortKey).ToList();
                    _items.Clear();
                    _items.AddRange(sorted);
                }
            }
        }

        public int Count => _items.Count;

        public virtual void Add(T item)
        {
            if (_unique && GetElementById(item.Id) != null)
                return;
            var index = _items.Count;
            if (_sortKey != null)
            {
                var key = _sortKey(item);
                index = _items.FindIndex(i => _sortKey(i) > key);
                if (index < 0)
                    index = _items.Count;
            }
            _items.Insert(index, item);
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, index));
        }

        /// <summary>
        /// The first item with the given Id, or null.
        /// </summary>
        public T GetElementById(long id)
        {
            return _items.FirstOrDefault(i => i.Id == id);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
