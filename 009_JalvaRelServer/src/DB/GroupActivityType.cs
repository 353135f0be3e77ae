namespace JalvaRel.Server.DB
{
    /// <summary>
    /// Варианты сравнения мастера и источника в уставках
    /// </summary>
    public enum GroupActivityType
    {
        /// <summary>
        /// Implicit values: Equal = 0, NotEqual = 1.
        /// </summary>
        Equal,
        NotEqual
    }
}
