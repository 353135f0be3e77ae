namespace Privilix.Portable.ViewModels
{
    /// <summary>
    /// A delay typed in for manual location: the sensor pair and the delay in ns (NaN: not measured).
    /// </summary>
    public class TR60DelayInput
    {
        public string Name { get; set; }

        public double Value { get; set; }
    }
}
