// The jobs read their settings from environment variables and PATH, which the tests set.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
