using Xunit;

// The program's bridges (CommandBridge, WASim, Settings) are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
