// The scans read settings from environment variables and share the AsyncLocal scan contexts.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
