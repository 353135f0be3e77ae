/*
 * Adds sequence helpers that project items through a selector on parallel threads when the source
 * has more than one item, and run plainly otherwise. The source is enumerated once to count and
 * again to process, so it must yield the same items both times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Concurrent;

namespace Privilix.Portable.Plugins
{
    public static class CustomIEnumerableParallelExtensions
    {
        /// <summary>
        /// Stops after at most two items, so it stays cheap on long or endless sequences; empty and
        /// single-item sources return false.
        /// </summary>
        public static bool IsMoreThenOne<T>(this IEnumerable<T> items)
        {
            byte i = 0;
            foreach (var item in items)
            {
                if (i > 0) return true;
                i++;
            }
            return false;
        }
        /// <summary>
        /// In the parallel branch all results are computed before returning, in whatever order the
        /// concurrent bag yields, so source order is lost; a selector exception surfaces as an
        /// AggregateException.
        /// </summary>
        public static IEnumerable<TResult> SelectParallel<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, TResult> selector)
        {
            if (source.IsMoreThenOne())
            {
                var result = new ConcurrentBag<KeyValuePair<int, TResult>>();

                Parallel.ForEach(source.Select((s, i) => new { S = s, I = i }), o =>
                {
                    result.Add(new KeyValuePair<int, TResult>(o.I, selector(o.S)));
                });

                return result.Select(r => r.Value);
            }
            else
            {
                // With zero or one item the projection stays lazy and runs on the caller's thread.
                return source.Select(selector);
            }
        }
        public static IEnumerable<TResult> SelectParallelOrdered<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, TResult> selector)
        {
            if (source.IsMoreThenOne())
            {
                var result = new ConcurrentBag<KeyValuePair<int, TResult>>();

                Parallel.ForEach(source.Select((s, i) => new { S = s, I = i }), o =>
                {
                    result.Add(new KeyValuePair<int, TResult>(o.I, selector(o.S)));
                });

                // Each result carries its source index, so sorting by that key restores the input
                // order.
                return result.OrderBy(r => r.Key).Select(r => r.Value);
            }
            else
            {
                return source.Select(selector);
            }
        }
    }
}
