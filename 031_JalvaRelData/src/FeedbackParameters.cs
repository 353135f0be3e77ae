using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Data
{
    /// <summary>
    /// The values the user set for one measurement in the PD view (key, e.g. "shift" or "sens", and its text), kept
    /// as XML in the measurement's user PD info block.
    /// </summary>
    public class FeedbackParameters
    {
        public List<FeedbackParameter> Items { get; set; } = new List<FeedbackParameter>();

        /// <summary>
        /// The value of the key; null when it is not set.
        /// </summary>
        public string Get(string key)
        {
            return Items.FirstOrDefault(i => i.Key == key)?.Value;
        }

        /// <summary>
        /// Sets the key to the value; a null value removes the key.
        /// </summary>
        public void Set(string key, string value)
        {
            Items.RemoveAll(i => i.Key == key);
            if (value != null)
                Items.Add(new FeedbackParameter { Key = key, Value = value });
        }
    }
}
