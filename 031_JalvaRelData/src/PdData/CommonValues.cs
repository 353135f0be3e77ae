using System.Collections.Concurrent;

namespace JalvaRel.Data.PdData
{
    /// <summary>
    /// Values the views of one PD dataset share (by name); cleared when another dataset is shown.
    /// </summary>
    public class CommonValues
    {
        public static CommonValues Current { get; } = new CommonValues();

        public ConcurrentDictionary<string, double> Values { get; } = new ConcurrentDictionary<string, double>();

        public void Reset()
        {
            Values.Clear();
        }
    }
}
