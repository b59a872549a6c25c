/*
 * Sends counters through the logger's metric builder, each tagged with the scan id that is current
 * at the moment of the call. The manifest variants add the manifest file and the resolving module
 * as dimensions. The status variant also adds status and message dimensions.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Metrics.Extensions;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Infrastructure.MetricsCollectors
{
    public sealed class ResultsDataCollector : IResultsDataCollector
    {
        private readonly IScanArgumentsProvider _scanArgumentsProvider;
        private readonly IExtendedLogger _logger;

        public ResultsDataCollector(IScanArgumentsProvider scanArgumentsProvider, IExtendedLogger logger)
        {
            _scanArgumentsProvider = scanArgumentsProvider;
            _logger = logger;
        }

        public void CollectSimpleCounter(string metricName, int value) =>
            _logger.BuildMetric(metricName)
                .WithDimension("scan_id", ScanId)
                .WithCountValue(value)
                .Send();

        public void CollectCounterForManifestFile(string metricName, string manifestFile, int value, string resolvingModuleType) =>
            _logger.BuildMetric(metricName)
                .WithDimension("scan_id", ScanId)
                .WithDimension("manifest_file", manifestFile)
                .WithDimension("resolving_module", resolvingModuleType)
                .WithCountValue(value)
                .Send();

        /// <summary>
        /// Each call counts exactly 1, so summing this metric grouped by status gives how many
        /// manifests ended in that status; three failed manifests add up to 3.
        /// </summary>
        public void CollectResultStatusForManifestFile(string metricName, string manifestFile, string status, string message, string resolvingModuleType) =>
            _logger.BuildMetric(metricName)
                .WithDimension("scan_id", ScanId)
                .WithDimension("manifest_file", manifestFile)
                .WithDimension("resolving_module", resolvingModuleType)
                .WithDimension("status", status)
                .WithDimension("message", message)
                .WithCountValue(1)
                .Send();

        /// <summary>
        /// The scan id is read anew on every call, so it follows the provider. It is null when no
        /// scan arguments are set, because the null-conditional skips both ScanId and ToString.
        /// </summary>
        private string ScanId => _scanArgumentsProvider.GetScanArguments()?.ScanId.ToString();
    }
}
