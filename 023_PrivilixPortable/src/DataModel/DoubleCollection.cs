/*
 * Keeps doubles keyed by a long that Trim matches against measure times in ticks, with one entry
 * per key as long as entries only come in through Add; Add overwrites, RemoveByKey drops the first
 * match, and Trim discards entries that no measure of a folder points to.
 */
using System.Collections.Generic;
using System.Linq;

namespace Privilix.Portable.DataModel
{
    public sealed class DoubleCollection
    {
        private List<DoubleItem> _items = new List<DoubleItem>();

        public List<DoubleItem> Items
        {
            get { return _items; }
            set { _items = value; }
        }

        public void Trim(DeviceFolder folder)
        {
            // The join keeps each item whose Key equals the Ticks of some measure's Time; Except
            // then leaves the orphans, and ToArray snapshots them so the list can be changed
            // inside the loop without breaking enumeration.
            var x = from i in _items
                    join m in folder.Measures on i.Key equals m.Time.Ticks
                    select i;
            foreach (var item in _items.Except(x).ToArray()) { _items.Remove(item); }
        }

        public void RemoveByKey(long key)
        {
            var i = _items.FirstOrDefault(j => j.Key == key);
            if (i == null) { return; }
            _items.Remove(i);
        }

        public void Add(long key, double value)
        {
            var x = _items.FirstOrDefault(i => i.Key == key);
            if (x == null)
            {
                x = new DoubleItem { Key = key };
                _items.Add(x);
            }
            x.Value = value;
        }
    }
}
