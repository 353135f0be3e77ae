/*
 * Describes a joint placed at a position within a DistSegment and judges it against the segment's
 * data. IsStartRelated and IsEndRelated compare the joint's Distance with the outer segments of
 * the owner's owner, within a fixed tolerance. GetMax takes the peak value inside the joint's
 * width.
 */
using System.Linq;

namespace JalvaRel.CommonObjects
{
    public class DistJoint
    {
        /// <summary>
        /// Tolerance for the start and end checks: a joint at 1005 matches a segment starting at
        /// 1000, but a joint at 1010 does not.
        /// </summary>
        private const double DIFF = 10;
        public DistJoint(DistSegment owner)
        {
            Owner = owner;
        }
        
        public DistSegment Owner { get; private set; }

        public uint Id { get; set; }

        public string Name { get; set; }

        public double Distance { get; set; }

        public double Width { get; set; }

        public JointType Type { get; set; }

        public bool IsStartRelated
        {
            get
            {
                var firstSegment = Owner.Owner.Segments.OrderBy(s => s.Min).FirstOrDefault();
                if (firstSegment == null)
                    return false;
                return System.Math.Abs(Distance - firstSegment.From) < DIFF;
            }
        }

        public bool IsEndRelated
        {
            get
            {
                var firstSegment = Owner.Owner.Segments.OrderByDescending(s => s.Min).FirstOrDefault();
                if (firstSegment == null)
                    return false;
                return System.Math.Abs(Distance - firstSegment.To) < DIFF;
            }
        }

        public double? GetMax()
        {
            var w2 = Width / 2;
            // The window is centred on Distance and inclusive: Distance 100 with Width 4 covers 98
            // to 102. Values at or below -273.15 are skipped.
            var factors = Owner.Values.Where(v => v.Value > -273.15).Where(v => v.Distance >= Distance - w2 && v.Distance <= Distance + w2);
            if (!factors.Any())
                return null;
            return factors.Max(i => i.Value);  
        }
    }
}
