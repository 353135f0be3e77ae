namespace JalvaRel.CommonControlos
{
    /// <summary>
    /// A run of missing readings, from distance C0 to distance C1.
    /// </summary>
    internal class Cut
    {
        public double C0 { get; set; }
        public double C1 { get; set; }

        /// <summary>
        /// A break spans more than one reading; a single missing reading is only a gap.
        /// </summary>
        public bool CanUse() => C1 > C0;
    }
}
