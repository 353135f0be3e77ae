using System.Collections.Generic;

namespace JalvaRel.IO.Core
{
    /// <summary>
    /// The status registers of a device type and what each bit means: Register, then Extra in order; bit n of the
    /// k-th register is condition number 16 k + n.
    /// </summary>
    public class DeviceErrorMessageCollection
    {
        public string DeviceType { get; set; }

        public int Register { get; set; }

        public List<ExtraRegister> Extra { get; set; } = new List<ExtraRegister>();

        /// <summary>
        /// Condition number → description.
        /// </summary>
        public Dictionary<int, string> Descriptions { get; set; } = new Dictionary<int, string>();

        /// <summary>
        /// Every described condition, on or off as the register values say.
        /// </summary>
        public IEnumerable<DeviceCondition> GetCondition(IList<ushort> values)
        {
            var conditions = new List<DeviceCondition>();
            foreach (var description in Descriptions)
            {
                var word = description.Key / 16;
                if (word >= values.Count)
                {
                    continue;
                }
                var on = (values[word] & (1 << (description.Key % 16))) != 0;
                conditions.Add(new DeviceCondition(on ? DeviceConditionMode.ItemOn : DeviceConditionMode.ItemOff, description.Value, description.Key));
            }
            return conditions;
        }
    }
}
