/*
 * Sorts a `List<T>` in place by a key selector, wrapping the selector in a private comparer that
 * compares the two keys with `IComparable.CompareTo`.
 */
using System;
using System.Collections.Generic;

namespace JalvaRel.Circuit
{
    public static class ListExtension
    {
        class ItemComparer<T> : IComparer<T>
        {
            private readonly Func<T, IComparable> _comparer;

            public ItemComparer(Func<T, IComparable> comparer)
            {
                _comparer = comparer;
            }

            public int Compare(T x, T y)
            {
                // A null on either side returns -1 before the key selector runs.
                if (x == null || y == null)
                {
                    return -1;
                }

                return _comparer(x).CompareTo(_comparer(y));
            }
        }


        public static void SortList<T>(this List<T> list, Func<T, IComparable> comparerFunc)
        {
            var comparer = new ItemComparer<T>(comparerFunc);
            list.Sort(comparer);
        }


    }
}
