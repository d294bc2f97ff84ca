using Xunit;

// The game keeps its libraries, current definitions and Lua host in statics, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
