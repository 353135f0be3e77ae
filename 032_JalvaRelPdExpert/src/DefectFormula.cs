using System;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// Weights of the four zones' power in a defect figure (strength or reliability).
    /// </summary>
    public class DefectFormula
    {
        public DefectFormula()
        {
        }

        public DefectFormula(params double[] factors)
        {
            Factors = factors;
        }

        public double[] Factors { get; set; } = { 1, 0, 1, 0 };

        /// <summary>
        /// 100 × Σ factor·zone power / total, kept within 0..100 (0 for no total).
        /// </summary>
        public double Calculate(ZoneParameters[] items, double total)
        {
            if (total <= 0)
                return 0;
            double sum = 0;
            for (int i = 0; i < Math.Min(items.Length, Factors.Length); i++)
                sum += Factors[i] * items[i].Power;
            return Math.Max(0, Math.Min(100, 100 * sum / total));
        }
    }
}
