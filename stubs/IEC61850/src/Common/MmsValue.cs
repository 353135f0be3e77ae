// Stand-in for IEC61850.Common.MmsValue of the libiec61850 C# wrapper: a typed value read from an IED.
using System;
using System.Globalization;

namespace IEC61850.Common
{
    public class MmsValue
    {
        private readonly MmsType _type;
        private readonly string _text;

        internal MmsValue(MmsType type, string text)
        {
            _type = type;
            _text = text;
        }

        public new MmsType GetType()
        {
            return _type;
        }

        public float ToFloat()
        {
            return float.Parse(_text, CultureInfo.InvariantCulture);
        }

        public int ToInt32()
        {
            return int.Parse(_text, CultureInfo.InvariantCulture);
        }

        public bool GetBoolean()
        {
            return bool.Parse(_text);
        }

        /// <summary>UTC_TIME values travel as milliseconds since 1970 (UTC).</summary>
        public DateTimeOffset GetUtcTimeAsDateTimeOffset()
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(_text, CultureInfo.InvariantCulture));
        }

        public override string ToString()
        {
            return _text;
        }
    }
}
