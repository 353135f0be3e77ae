/*
 * Plain result holder for a noise-reduction step; KeepMaxResult starts as true, and Discard is a
 * fixed list that callers fill in place.
 */
using System.Collections.Generic;

namespace JalvaRel.Server.Location
{
    public class GisNoiseReductionModuleResult
    {
        public bool AffectState { get; set; }
        public int? MaxAmplitudeChannel { get; set; }
        public double GroupRadius { get; set; }
        public bool KeepMaxResult { get; set; } = true;
        public List<int> Discard { get; } = new List<int>();
    }
}
