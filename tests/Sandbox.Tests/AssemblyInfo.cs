// The sandbox settings are environment variables, and the scan contexts are shared AsyncLocals.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
