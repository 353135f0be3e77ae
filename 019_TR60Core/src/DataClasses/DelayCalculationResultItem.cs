namespace TR60.Core
{
    /// <summary>
    /// A grid point (indices locx, locy, locz) with the arrival time differences of sensors 2..6
    /// against sensor 1 for a source there, in ns at light speed; Error is the mean deviation
    /// from the delays last located.
    /// </summary>
    public class DelayCalculationResultItem
    {
        public double locx { get; set; }
        public double locy { get; set; }
        public double locz { get; set; }
        public float delay21 { get; set; }
        public float delay31 { get; set; }
        public float delay41 { get; set; }
        public float delay51 { get; set; }
        public float delay61 { get; set; }
        public double Error { get; set; }
    }
}
