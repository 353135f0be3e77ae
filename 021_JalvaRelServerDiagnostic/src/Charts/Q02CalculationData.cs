/*
 * Pairs a float array with a TimeSpan Lenght. The constructor stores the array reference, not a
 * copy.
 */
namespace JalvaRel.Server.Diagnostic.Charts
{
    using System;

    public class Q02CalculationData
    {
        public Q02CalculationData(float[] data, TimeSpan lenght)
        {
            Data = data;
            Lenght = lenght;
        }

        public float[] Data { get; set; }

        public TimeSpan Lenght { get; set; }
    }
}
