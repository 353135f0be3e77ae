using Xunit;

// The tools read process-wide state (DataSourceAdapter.Current, the server's SqlCommands connection): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
