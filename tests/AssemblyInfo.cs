using Xunit;

// The product keeps process-wide state (Configuration, Statistics, caches), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
