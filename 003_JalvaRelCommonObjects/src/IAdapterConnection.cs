namespace JalvaRel.CommonObjects
{
    /// <summary>
    /// A data source that reads the server's MySQL database directly; callers open their own
    /// connections with its connection string.
    /// </summary>
    public interface IAdapterConnection
    {
        string ConnectionSettings { get; }
    }
}
