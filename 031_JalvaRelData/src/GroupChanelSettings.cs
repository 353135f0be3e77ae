using System.Collections.Generic;

namespace JalvaRel.Data
{
    /// <summary>
    /// Settings of the channel group a device channel belongs to (key/value pairs of the group).
    /// </summary>
    public class GroupChanelSettings
    {
        public uint Channel { get; set; }
        public uint GroupId { get; set; }
        public Dictionary<string, string> Settings { get; } = new Dictionary<string, string>();

        /// <summary>
        /// The setting of that key converted to T; false (and default) when it is missing or does not convert.
        /// </summary>
        public bool GetValue<T>(string key, out T value)
        {
            value = default(T);
            if (key == null || !Settings.TryGetValue(key, out var text) || text == null)
                return false;
            try
            {
                value = (T)System.Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
                return true;
            }
            catch (System.Exception e) when (e is System.FormatException || e is System.InvalidCastException || e is System.OverflowException)
            {
                return false;
            }
        }
    }
}
