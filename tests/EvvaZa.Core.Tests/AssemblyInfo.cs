// The device stand-in is chosen by an environment variable, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
