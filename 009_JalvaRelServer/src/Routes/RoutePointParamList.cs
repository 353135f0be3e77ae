/*
 * Keeps a list of keyed string parameters for a route point. It supports lookup and update by
 * integer key, typed reads, and equality checks over all keys or a chosen set of keys. Every
 * lookup uses FirstOrDefault, so when a key repeats, only the first matching item is read or
 * written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace JalvaRel.Server.Routes
{
    public class RoutePointParamList
    {
        private List<RoutePointParam> _items = new List<RoutePointParam>();
        public List<RoutePointParam> Items
        {
            get { return _items; }
            set { _items = value; }
        }

        /// <summary>
        /// Null values are dropped, and a key with no existing item is never added. Otherwise the
        /// value is stored as its ToString() text, so 5 becomes "5".
        /// </summary>
        public void SetByKey(int key, object value)
        {
            if (value == null)
            {
                return;
            }
            var item = _items.FirstOrDefault(i => i.Key == key);
            if (item == null)
            {
                return;
            }

            item.Value = value.ToString();
        }

        /// <summary>
        /// Получает параметр как значение типа T
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public T GetAs<T>(int key) where T : IConvertible
        {
            // Reads through the indexer. A missing key, empty text, or a failed conversion such as
            // "abc" to int yields default(T) instead of throwing.
            try
            {
                var itemValue = this[key];
                return string.IsNullOrEmpty(itemValue) ? default(T) : (T)Convert.ChangeType(itemValue, typeof(T));
            }
            catch
            {
                return default(T);
            }
        }

        /// <summary>
        /// Lazy: yields items in list order rather than key order, and scans the list again on each
        /// enumeration.
        /// </summary>
        public IEnumerable<RoutePointParam> ByKeys(params int[] keys)
        {
            foreach (var item in _items)
            {
                if (keys.Contains(item.Key))
                {
                    yield return item;
                }
            }
        }



        /// <summary>
        /// Checks only the given keys. Every joined pair must have equal Value text, compared
        /// case-sensitively. The count check catches keys present here but absent in other: with
        /// keys 1 and 2 and other lacking key 2, there is 1 match against 2 items, so the result is
        /// false.
        /// </summary>
        public bool Same(RoutePointParamList other, params int[] keys)
        {
            var result = from a in ByKeys(keys)
                         join b in other.ByKeys(keys) on a.Key equals b.Key
                         select new { a, b };

            var matches = 0;
            foreach (var item in result)
            {
                matches++;
                if (item.a.Value != item.b.Value)
                {
                    return false;
                } 
            }

            if (matches != ByKeys(keys).Count())
            {
                return false;
            }


            return true;
        }


        public bool Same(RoutePointParamList other)
        {

            // Different counts fail at once. After that, a key missing from other reduces the
            // match count below Items.Count and fails.
            if (Items.Count != other.Items.Count)
            {
                return false;
            }


            var result = from a in Items
                join b in other.Items on a.Key equals b.Key
                select new { a, b };

            var matches = 0;
            foreach (var item in result)
            {
                matches++;
                if (item.a.Value != item.b.Value)
                {
                    return false;
                }
            }

            if (matches != Items.Count)
            {
                return false;
            }

            return true;
        }

        public void Add(RoutePointParam item)
        {
            _items.Add(item);
        }

        /// <summary>
        /// The getter returns null for an unknown key, and the setter ignores one, so new keys
        /// enter only through Add or Items.
        /// </summary>
        public string this [int key]
        {
            get
            {
                var result = _items.FirstOrDefault(i => i.Key == key);
                if (result == null)
                {
                    return null;
                }

                return result.Value;
            }

            set
            {
                var result = _items.FirstOrDefault(i => i.Key == key);
                if (result == null)
                {
                    return;
                }
                result.Value = value;
                
                
            }
        }

        /// <summary>
        /// Each call builds a new list with keys 1 to 3, all set to "0", so editing one result does
        /// not affect another.
        /// </summary>
        public static RoutePointParamList Default3I()
        {
            return  new RoutePointParamList()
            {
                Items =
                {
                    new RoutePointParam(){Key = 1,Value = "0", Name = "Channel type (0-Acoustic, 1-TEV)"},
                    new RoutePointParam(){Key = 2,Value = "0",Name = "Warning level (1-7)"},
                    new RoutePointParam(){Key = 3, Value = "0",Name = "Alarm level (1-7)"}
                }
            };
        }
        
    }
}
