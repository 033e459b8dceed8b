// The Oracle client can hang for good when connections to an unreachable data source fail at the same
// time, as they do when test classes that reach the database run in parallel: they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
