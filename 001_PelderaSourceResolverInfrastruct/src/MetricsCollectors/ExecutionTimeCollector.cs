/*
 * Times an awaited operation with a stopwatch and sends the elapsed time as a metric through the
 * logger's metric builder. Both public methods pass through one private method. The plain method
 * passes no manifest, so its metric carries only the scan dimension. The manifest variant adds the
 * manifest file and the resolving module.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Metrics.Extensions;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Infrastructure.MetricsCollectors
{
    /// <summary>
    /// The time is reported whether the operation succeeds or throws, with the scan as a
    /// dimension.
    /// </summary>
    public sealed class ExecutionTimeCollector : IExecutionTimeCollector
    {
        private readonly IScanArgumentsProvider _scanArgumentsProvider;
        private readonly IExtendedLogger _logger;

        public ExecutionTimeCollector(IScanArgumentsProvider scanArgumentsProvider, IExtendedLogger logger)
        {
            _scanArgumentsProvider = scanArgumentsProvider;
            _logger = logger;
        }

        public Task<T> CollectExecutionTimeAsync<T>(Func<Task<T>> operation, string metricName) =>
            Collect(operation, metricName, null, null);

        public Task<T> CollectExecutionTimeForManifestFileAsync<T>(Func<Task<T>> operation, string metricName, string manifestFile, string resolvingModuleType) =>
            Collect(operation, metricName, manifestFile, resolvingModuleType);

        private async Task<T> Collect<T>(Func<Task<T>> operation, string metricName, string manifestFile, string resolvingModuleType)
        {
            // The stopwatch starts before operation() is invoked, so a delegate that throws
            // synchronously is also inside the try and still timed.
            var stopwatch = Stopwatch.StartNew();
            try
            {
                return await operation();
            }
            finally
            {
                // The scan id is read when the operation ends, from the provider's current value;
                // with no scan arguments the dimension value is null.
                var metric = _logger.BuildMetric(metricName)
                    .WithDimension("scan_id", _scanArgumentsProvider.GetScanArguments()?.ScanId.ToString())
                    .WithMillisecondsValue(stopwatch.Elapsed);
                // Only manifestFile decides the extra dimensions, so a null manifest given to the
                // manifest variant yields the same metric as the plain method.
                if (manifestFile != null)
                {
                    metric.WithDimension("manifest_file", manifestFile).WithDimension("resolving_module", resolvingModuleType);
                }

                metric.Send();
            }
        }
    }
}
