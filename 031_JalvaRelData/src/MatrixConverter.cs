namespace JalvaRel.Data
{
    /// <summary>
    /// The process-wide choice of the PD matrix format: the application chooses the older format (false) at its
    /// start. Nothing in the checkout reads the choice.
    /// </summary>
    public static class MatrixConverter
    {
        public static bool ModernFormat { get; set; } = true;
    }
}
