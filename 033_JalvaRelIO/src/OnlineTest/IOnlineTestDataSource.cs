namespace JalvaRel.IO.OnlineTest
{
    /// <summary>
    /// A test instrument an OnlineTestEnviroment reads.
    /// </summary>
    public interface IOnlineTestDataSource
    {
        string Title { get; }

        ConnectionSettings Connection { get; }
    }
}
