using System;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Infrastructure.MetricsCollectors
{
    /// <summary>
    /// Runs an operation and reports how long it took as a metric of the given name.
    /// </summary>
    public interface IExecutionTimeCollector
    {
        Task<T> CollectExecutionTimeAsync<T>(Func<Task<T>> operation, string metricName);

        Task<T> CollectExecutionTimeForManifestFileAsync<T>(Func<Task<T>> operation, string metricName, string manifestFile, string resolvingModuleType);
    }
}
