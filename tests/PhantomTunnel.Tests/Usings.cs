global using Xunit;

// The app keeps its files in one data folder; tests that touch it run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
