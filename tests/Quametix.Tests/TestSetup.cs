using Xunit;

// The program keeps its settings and data in static state (EngineSettings, QUAMETIX_DATA): test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
