using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace netExtensionLib.Collections
{
    public static class CollectionExtension
    {
        /// <summary>
        /// Sorts the collection in place by the items' own order, with moves, so bound views
        /// follow.
        /// </summary>
        public static void SortCollection<T>(this ObservableCollection<T> collection)
        {
            SortCollection(collection, Comparer<T>.Default);
        }

        /// <summary>
        /// Sorts the collection in place by the comparer (stable), with moves.
        /// </summary>
        public static void SortCollection<T>(this ObservableCollection<T> collection, IComparer<T> comparer)
        {
            var sorted = collection.OrderBy(i => i, comparer).ToList();
            for (var i = 0; i < sorted.Count; i++)
            {
                var index = collection.IndexOf(sorted[i]);
                if (index != i)
                    collection.Move(index, i);
            }
        }
    }
}
