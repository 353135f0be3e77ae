using System.Collections.Generic;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// The envelopes with their patterns and the comparisons of every pair of envelopes.
    /// </summary>
    public class EnvelModelResult
    {
        public List<Envel> All { get; } = new List<Envel>();
        public List<EnvelComparsion> Comparsion { get; } = new List<EnvelComparsion>();
    }
}
