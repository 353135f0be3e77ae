using System.Collections.Generic;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// The matching patterns of two envelopes: SimilarA[i] of A matches SimilarB[i] of B.
    /// </summary>
    public class EnvelComparsion
    {
        public EnvelComparsion(Envel a, Envel b)
        {
            A = a;
            B = b;
        }

        public Envel A { get; }
        public Envel B { get; }
        public List<EnvelPattern> SimilarA { get; } = new List<EnvelPattern>();
        public List<EnvelPattern> SimilarB { get; } = new List<EnvelPattern>();

        public override string ToString() => $"{A.Channel + 1} - {B.Channel + 1}: {SimilarA.Count}";
    }
}
