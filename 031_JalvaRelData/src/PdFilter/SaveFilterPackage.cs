using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace JalvaRel.Data.PdFilter
{
    /// <summary>
    /// The PD filter settings as one string (XML): each filter by its title, whether it is checked and its relations.
    /// </summary>
    public class SaveFilterPackage
    {
        public class Item
        {
            public string Title { get; set; }

            public bool IsChecked { get; set; }

            public FilterChannelRelationCollection Relations { get; set; }
        }

        public List<Item> Items { get; set; } = new List<Item>();

        public static string GetSaveString(IEnumerable<IPDFilter> filters)
        {
            var package = new SaveFilterPackage
            {
                Items = filters.Select(f => new Item { Title = f.Title, IsChecked = f.IsChecked, Relations = f.Relations }).ToList()
            };
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(SaveFilterPackage)).Serialize(writer, package);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Applies the saved settings to the filters of the same title; a filter not in them (or unreadable
        /// settings) is left unchecked with the default relations of maxChannels channels.
        /// </summary>
        public static void InitFilters(IEnumerable<IPDFilter> filters, string settings, int maxChannels)
        {
            var items = new List<Item>();
            if (!string.IsNullOrWhiteSpace(settings))
            {
                try
                {
                    using (var reader = new StringReader(settings))
                        items = ((SaveFilterPackage)new XmlSerializer(typeof(SaveFilterPackage)).Deserialize(reader)).Items;
                }
                catch (System.InvalidOperationException)
                {
                }
            }
            foreach (var filter in filters)
            {
                var item = items.FirstOrDefault(i => i.Title == filter.Title);
                filter.IsChecked = item != null && item.IsChecked;
                filter.Relations = item?.Relations ?? FilterChannelRelationCollection.Default(maxChannels);
            }
        }
    }
}
