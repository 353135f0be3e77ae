/*
 * One reading at a distance and a time. Clone makes an independent copy, and ToString prints
 * "Distance: Value".
 */
using System;

namespace JalvaRel.CommonObjects
{
    public class DistValue
    {
        public DateTime Time { get; set; }

        public double Distance { get; set; }

        public double Value { get; set; }

        public DistValue Clone()
        {
            return new DistValue { Time = Time, Value = Value, Distance = Distance };
        }

        public override string ToString()
        {
            return $"{Distance}: {Value}";
        }
    }
}
