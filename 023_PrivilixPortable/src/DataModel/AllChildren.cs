/*
 * Presents a folder's subfolders followed by its measurements as one observable sequence that is
 * rebuilt on every enumeration. The constructor subscribes to both source collections, and a
 * change in either is passed on as a Reset. Subfolders come first, ordered by SortOrder and then
 * by name; measurements follow, newest first.
 */
using System.Collections.Specialized;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Privilix.Portable.DataModel {
    public class AllChildren : INotifyCollectionChanged, IEnumerable<Object> {
        private readonly DeviceFolder _folder;

        public AllChildren(DeviceFolder folder) {
            _folder = folder;
            _folder.Children.CollectionChanged += Children_CollectionChanged;
            _folder.Measures.CollectionChanged += Children_CollectionChanged;
        }

        /// <summary>
        /// Every change is raised again as Reset so listeners enumerate afresh, since source
        /// indices do not match the combined order.
        /// </summary>
        private void Children_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            Reset();
        }

        public void Reset() {
            OnCollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            CollectionChanged?.Invoke(this, e);
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public IEnumerator<object> GetEnumerator() {
            return EnumerateItems();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return EnumerateItems();
        }

        private IEnumerator<Object> EnumerateItems() {
            // Nothing is cached, so each enumeration re-sorts both collections as they are at that
            // moment.
            return SortFolders(_folder.Children).Cast<Object>().Concat(_folder.Measures.OrderByDescending(m => m.Time).Cast<Object>()).GetEnumerator();
        }

        public static IEnumerable<DeviceFolder> SortFolders(IEnumerable<DeviceFolder> collection) {
            // Folders with equal sort order, including all folders that have none, are ordered by
            // name.
            return collection.OrderBy(f => GetSortOrder(f)).ThenBy(c => c.Name);
        }

        private static int GetSortOrder(DeviceFolder folder) {
            if(folder.SortOrder == null) {
                // A missing SortOrder maps to int.MaxValue, so such folders sort after every
                // numbered one; for example, orders 2, none and 1 come out as 1, 2, none.
                return int.MaxValue;
            }
            return folder.SortOrder.Value;
        }
    }
}
