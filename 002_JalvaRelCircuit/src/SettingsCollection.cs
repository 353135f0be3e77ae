using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Circuit
{
    /// <summary>
    /// Named text settings; kept as a list of pairs so it serializes to XML.
    /// </summary>
    public class SettingsCollection
    {
        public List<Setting> Items { get; set; } = new List<Setting>();

        /// <summary>
        /// Null for a name not set; setting a name adds or replaces it.
        /// </summary>
        public string this[string key]
        {
            get { return Items.FirstOrDefault(i => i.Key == key)?.Value; }
            set
            {
                var item = Items.FirstOrDefault(i => i.Key == key);
                if (item == null)
                    Items.Add(new Setting { Key = key, Value = value });
                else
                    item.Value = value;
            }
        }

        /// <summary>
        /// Replaces all settings by copies of the other collection's.
        /// </summary>
        public void Reset(SettingsCollection source)
        {
            Items = source.Items.Select(i => new Setting { Key = i.Key, Value = i.Value }).ToList();
        }

        public class Setting
        {
            public string Key { get; set; }

            public string Value { get; set; }
        }
    }
}
