namespace JalvaRel.IO.F73
{
    /// <summary>
    /// What Function73Reader.ReadErrorHandler decides about a dataset that cannot be read whole.
    /// </summary>
    public enum ErrorHandlerAction
    {
        /// <summary>The dataset is declared empty (handed on without blocks) and the read goes on.</summary>
        Continue,
        /// <summary>The read stops before the dataset, which stays on the device for a later read.</summary>
        Cancel,
        /// <summary>The dataset is read again (and the handler asked again if it fails again).</summary>
        Ask
    }
}
