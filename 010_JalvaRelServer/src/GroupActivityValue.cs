/*
 * Register condition for group activity: a register address, a value and an equal or not-equal
 * comparison. TryGetGroupActivity parses it from semicolon-separated text.
 */
using System;
using System.Linq;

namespace JalvaRel.Server.DB
{
    public sealed class GroupActivityValue
    {
        GroupActivityType _type = GroupActivityType.Equal;

        /// <summary>
        /// Address
        /// </summary>
        public UInt16 Address { get; set; }
        /// <summary>
        /// Value
        /// </summary>
        public UInt16 Value { get; set; }
        /// <summary>
        /// Type of compare
        /// </summary>
        public GroupActivityType Type {
            get { return _type; } set { _type = value; }
        }

        /// <summary>
        /// Try get from text
        /// </summary>
        /// <param name="text"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public static bool TryGetGroupActivity(string text, out GroupActivityValue result)
        {
            // The result is never null; after a failure it may hold partly parsed fields, e.g. an
            // address but no value.
            result = new GroupActivityValue();
            try
            {
                var mt = text.Split(new char[] {';'});
                // Example: "40;1;<>" gives address 40, value 1 and NotEqual. "40;1" keeps the
                // default Equal, and "40" returns false.
                if (mt.Length > 1)
                {
                    result.Address = Convert.ToUInt16(mt[0]);
                    result.Value = Convert.ToUInt16(mt[1]);
                    if (mt.Length > 2)
                    {
                        if (mt[2] == "<>") result.Type = GroupActivityType.NotEqual;
                        else
                            result.Type = GroupActivityType.Equal;
                    }
                    return true;
                }
                return false;
            }
            catch
            {
                // Non-numeric parts, numbers outside 0..65535 and null text all end up here.
                return false;
            }
        }
    }
}
