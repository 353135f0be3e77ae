namespace JalvaRel.CommonObjects.Database
{
    /// <summary>
    /// The cache wrapper of a host adapter that reads the database directly: callers that test
    /// <c>DataSourceAdapter.Current is IAdapterConnection</c> still reach the host's connection string.
    /// </summary>
    public sealed class DataAdapterConnectionCacheWrapper : DataAdapterCacheWrapper, IAdapterConnection
    {
        private readonly IAdapterConnection _connection;

        public DataAdapterConnectionCacheWrapper(IDataSourceAdapter source)
            : base(source)
        {
            _connection = (IAdapterConnection)source;
        }

        public string ConnectionSettings => _connection.ConnectionSettings;
    }
}
