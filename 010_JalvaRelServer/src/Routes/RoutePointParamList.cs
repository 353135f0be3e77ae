/*
 * Keeps an ordered list of route-point parameters addressed by integer key. Lookups take the first
 * item matching a key and never add items. Values are stored as strings, with typed reads and
 * value comparisons between two lists, and Default3I supplies the standard three-parameter set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Server.Routes
{
    public class RoutePointParamList
    {
        private List<RoutePointParam> _items = new List<RoutePointParam>();

        public List<RoutePointParam> Items
        {
            get => _items; set => _items = value;
        }

        /// <summary>
        /// Does nothing for a null value or an unknown key; otherwise stores value.ToString() on
        /// the first matching item.
        /// </summary>
        public void SetByKey(int key, object value)
        {
            if (value == null)
                return;

            var item = _items.FirstOrDefault(i => i.Key == key);
            if (item == null)
                return;

            item.Value = value.ToString();
        }

        /// <summary>
        /// A missing key, an empty value or a failed conversion all give default(T); e.g. "5" read
        /// as int gives 5 and "abc" gives 0.
        /// </summary>
        public T GetAs<T>(int key) where T : IConvertible
        {
            try
            {
                var value = this[key];
                if (!string.IsNullOrEmpty(value))
                    return (T)Convert.ChangeType(value, typeof(T));
                return default(T);
            }
            catch
            {
                return default(T);
            }
        }

        public IEnumerable<RoutePointParam> ByKeys(params int[] keys)
        {
            foreach (var p in _items)
                if (keys.Contains(p.Key))
                    yield return p;
        }

        /// <summary>
        /// Inner-joins the selected items by key, and any differing value fails. The pair count
        /// must equal the number of selected items here, so a key missing from other fails: keys 1
        /// and 2 here but only 1 there gives 1 pair against 2. Keys that only other has are not
        /// checked.
        /// </summary>
        public bool Same(RoutePointParamList other, params int[] keys)
        {
            var join = ByKeys(keys).Join(other.ByKeys(keys), a => a.Key, b => b.Key, (a, b) => new Tuple<RoutePointParam, RoutePointParam>(a, b));

            int c = 0;
            foreach (var j in join)
            {
                c++;

                if (j.Item1.Value != j.Item2.Value)
                    return false;
            }
            if (c != ByKeys(keys).Count())
                return false;

            return true;
        }

        /// <summary>
        /// Needs equal item counts, equal values for every key-matched pair and as many pairs as
        /// items here, so an unmatched key makes the pair count fall short.
        /// </summary>
        public bool Same(RoutePointParamList other)
        {
            if (Items.Count != other.Items.Count)
                return false;

            var join = Items.Join(other.Items, a => a.Key, b => b.Key, (a, b) => new Tuple<RoutePointParam, RoutePointParam>(a, b));

            int c = 0;
            foreach (var j in join)
            {
                c++;
                if (j.Item1.Value != j.Item2.Value)
                    return false;
            }
            if (c != Items.Count)
                return false;

            return true;
        }

        public void Add(RoutePointParam item)
        {
            _items.Add(item);
        }

        /// <summary>
        /// Reading a missing key gives null; writing one is ignored rather than adding an item.
        /// </summary>
        public string this[int key]
        {
            get
            {
                var item = _items.FirstOrDefault(i => i.Key == key);
                if (item == null)
                    return null;
                return item.Value;
            }
            set
            {
                var item = _items.FirstOrDefault(i => i.Key == key);
                if (item == null)
                    return;

                item.Value = value;
            }
        }

        public static RoutePointParamList Default3I()
        {
            return new RoutePointParamList()
            {
                Items =
                {
                    new RoutePointParam{Key =1, Value="0", Name = "Channel type (0-Acoustic, 1-TEV)" },
                    new RoutePointParam{Key =2, Value="0", Name = "Warning level (1-7)" },
                    new RoutePointParam{Key =3, Value="0", Name = "Alarm level (1-7)" } 
                }
            };
        }
    }
}
