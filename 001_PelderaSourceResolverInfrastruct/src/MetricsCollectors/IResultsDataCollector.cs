namespace Peldera.SourceResolver.Infrastructure.MetricsCollectors
{
    /// <summary>
    /// Reports counts and statuses of a scan's results as metrics.
    /// </summary>
    public interface IResultsDataCollector
    {
        void CollectSimpleCounter(string metricName, int value);

        void CollectCounterForManifestFile(string metricName, string manifestFile, int value, string resolvingModuleType);

        void CollectResultStatusForManifestFile(string metricName, string manifestFile, string status, string message, string resolvingModuleType);
    }
}
