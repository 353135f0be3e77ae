namespace JalvaRel.IO.Core
{
    /// <summary>
    /// What a reader hands to its Result handlers (e.g. Function73Result).
    /// </summary>
    public interface IExecutionResult
    {
    }
}
