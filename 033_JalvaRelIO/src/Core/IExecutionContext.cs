namespace JalvaRel.IO.Core
{
    /// <summary>
    /// What a reader is asked to read (e.g. F73ExecutionCondition).
    /// </summary>
    public interface IExecutionContext
    {
    }
}
