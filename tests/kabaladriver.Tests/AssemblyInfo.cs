using Xunit;

// The program keeps its state in statics (session, databases, caches), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
