using System;

namespace JalvaRel.Data.CommonDataModel
{
    /// <summary>
    /// A tag the user put on a channel (Key) of a measurement, for one mod (0 for both); "#CLASS" tags carry the PD
    /// class name in Val.
    /// </summary>
    public class MSTag
    {
        public string Tag { get; set; }

        public int Key { get; set; }

        public string Val { get; set; }

        public int Mod { get; set; }

        /// <summary>
        /// A copy of the tag for another mod.
        /// </summary>
        public MSTag Clone()
        {
            return Clone(Mod);
        }

        public MSTag Clone(int mod)
        {
            return new MSTag { Tag = Tag, Key = Key, Val = Val, Mod = mod };
        }

        /// <summary>
        /// The PD classes a "#CLASS" tag names, with their numbers.
        /// </summary>
        public static class ClassTag
        {
            public static Tuple<byte, string>[] All { get; } =
            {
                Tuple.Create((byte)1, "1 - corona"),
                Tuple.Create((byte)2, "2 - floating potential"),
                Tuple.Create((byte)3, "3 - surface discharge"),
                Tuple.Create((byte)4, "4 - internal discharge"),
                Tuple.Create((byte)5, "5 - particle discharge"),
                Tuple.Create((byte)6, "6 - external disturbance"),
                Tuple.Create((byte)7, "7 - repetitive discharge"),
                Tuple.Create((byte)8, "8 - floating narrow"),
            };
        }
    }
}
