/*
 * Keeps highlights keyed by time in ticks, one per time when added through Set, converts to and
 * from an XML string, and trims highlights whose time matches no measure of a folder while keeping
 * untimed ones.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using netExtensionLib.Xml;

namespace Privilix.Portable.DataModel
{
    public sealed class HighlightCollection
    {
        private List<Highlight> _items = new List<Highlight>();

        public List<Highlight> Items
        {
            get { return _items; }
            set { _items = value; }
        }

        public string ToXml()
        {
            return this.StringSerializeAs();
        }

        /// <summary>
        /// Removes only the first highlight with this time.
        /// </summary>
        public void Remove(long time)
        {
            var h = Items.FirstOrDefault(i => i.Time == time);
            if (h == null) { return; }
            Items.Remove(h);
        }

        public void Set(Color color, long time)
        {
            var h = Items.FirstOrDefault(i => i.Time == time);
            if (h == null)
            {
                h = new Highlight { Time = time };
                Items.Add(h);
            }
            h.Color = Highlight.FromColor(color);
        }

        public void Trim(DeviceFolder folder)
        {
            // Matched highlights come first and untimed ones after, so the order can change; if
            // two measures share the same ticks, the join yields a highlight twice and both copies
            // are kept.
            var toSave = GetHihlights(folder.Measures).Concat(Items.Where(i => !i.Time.HasValue)).ToArray();

            Items.Clear();
            if (toSave.Length != 0) { Items.AddRange(toSave); }
        }

        public IEnumerable<Highlight> GetHihlights(IEnumerable<MeasureInfo> measures)
        {
            // Untimed highlights are filtered out before the join, so h.Time.Value cannot throw.
            return from h in _items
                   where h.Time.HasValue
                   join m in measures on h.Time.Value equals m.Time.Ticks
                   select h;
        }

        public static HighlightCollection FromXml(string xml)
        {
            // Null, malformed or unreadable XML yields an empty collection instead of an
            // exception.
            try
            {
                return xml.StringDeserializeAs<HighlightCollection>();
            }
            catch { return new HighlightCollection(); }
        }
    }
}
