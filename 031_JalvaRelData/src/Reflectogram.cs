using System.Collections.Generic;

namespace JalvaRel.Data
{
    /// <summary>
    /// A reflectogram measured on a channel: the reflected amplitude at each distance step.
    /// </summary>
    public class Reflectogram
    {
        public List<double> Items { get; } = new List<double>();
    }
}
