using Xunit;

// The server keeps process-wide state (connection string, started flag): one server at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
