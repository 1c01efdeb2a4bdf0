// The engine stand-in keeps global state (the scene, time, prefs): tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
