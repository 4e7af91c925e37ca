// The library keeps its data in one machine-wide folder (customers.db, config.json), so the
// tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
