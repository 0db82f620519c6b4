using Xunit;

// The plug-in keeps static state and Harmony patches are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
