/*
 * An immutable named value with an id, a timestamp, an optional group and unit, and a channel
 * number, where ChannelUndefined (short.MinValue) marks a value tied to no channel. The shorter
 * constructors chain to the full one with defaults.
 */
using System;

namespace Privilix.Portable.DataModel
{
    public sealed class NamedParameter
    { 
        public const short ChannelUndefined = short.MinValue;

        public NamedParameter(ushort id, string name, double value, DateTime time, string group, NamedParameterUnit unitKey, short channel)
        {
            UnitKey = unitKey;
            Id = id;
            // The value is narrowed to float, keeping about seven significant digits; 0.1 becomes
            // 0.100000001490116 when read back as a double.
            Value = (float)value;
            Time = time;
            Name = name;
            Group = group;
            _channel = channel;
        }

        /// <summary>
        /// A parameter of no channel (and, in the short form, of no group or unit).
        /// </summary>
        public NamedParameter(ushort id, string name, double value, DateTime time, string group, NamedParameterUnit unitKey)
            : this(id, name, value, time, group, unitKey, ChannelUndefined)
        {
        }

        /// <summary>
        /// Short form: null group, unit None and no channel.
        /// </summary>
        public NamedParameter(ushort id, string name, double value, DateTime time)
            : this(id, name, value, time, null, NamedParameterUnit.None, ChannelUndefined)
        {
        }

        public NamedParameterUnit UnitKey { get; private set; }

        public ushort Id { get; private set; }

        public float Value { get; private set; }

        public DateTime Time { get; private set; }

        public string Name { get; private set; }

        public string Group { get; private set; }

        private short _channel = ChannelUndefined;

        public short Channel
        {
            get { return _channel; }
        }

        /// <summary>
        /// Any negative number counts as undefined, not just ChannelUndefined: -1 is undefined,
        /// while 0 is a valid channel.
        /// </summary>
        public static bool IsChannelUndefined(short channel)
        {
            return channel < 0;
        }

        public override string ToString()
        {
            // Returns null when constructed with a null name.
            return Name;
        }
    }
}
