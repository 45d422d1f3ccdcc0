// Mono 6.8 can crash the test host when test classes start in parallel, so they run one after another
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
