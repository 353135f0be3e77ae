using System;

namespace JalvaRel.Circuit.Join
{
    /// <summary>
    /// Route of a line (x,y pairs), found again by the ids of the two pins it joins.
    /// </summary>
    public class BrokenLineSaveConfiguration
    {
        public Guid FirstId { get; set; }

        public Guid SecondId { get; set; }

        public double[] Points { get; set; }
    }
}
