/*
 * Estimates scan duration from past metrics stored in Elasticsearch and reports the estimate as an
 * ExpectedExecutionTime gauge metric. One overload averages this project's ScanTime metrics over
 * the last 7 days. The other sums per-package-manager averages of DependencyResolver metrics from
 * the last 30 days, with excluded tenants left out. Both return false without logging a metric
 * when no client is configured or the estimate is zero.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Metrics;
using Peldera.Logging.Metrics.Extensions;
using Peldera.SourceResolver.ElasticClient;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PredictScanTime;
using Nest;

namespace Peldera.SourceResolver.PredictScanTime;

public sealed class PredictScanTimeService : IPredictScanTimeService
{
    /// <summary>
    /// Null when the configuration lacked host or credentials; every public method checks this
    /// before querying.
    /// </summary>
    private readonly IElasticClient? _elasticClient;
    private readonly IScanArguments _scanArguments;
    private readonly IExtendedLogger _logger;
    private readonly IEnumerable<string> _excludedTenants;
    private readonly string _environment;

    public PredictScanTimeService(IScanArgumentsProvider scanArgumentsProvider, IScaElasticClient scaElasticClient,
        IExtendedLogger logger)
    {
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _excludedTenants = scaElasticClient.ExcludedTenants;
        _elasticClient = scaElasticClient.ElasticClient;
        _environment = scaElasticClient.Environment;
        _logger = logger;
    }

    /// <summary>
    /// Averages the returned ScanTime values, e.g. 120 and 180 give 150. No size is set, so only
    /// Elasticsearch's default number of hits is averaged.
    /// </summary>
    public async Task<bool> LogEstimatedScanTime()
    {
        if (_elasticClient is null)
        {
            return InvalidElasticClient();
        }

        var query = CreateProjectIdQuery(_scanArguments.ProjectId.ToString());

        var metricInfo = await _elasticClient.SearchAsync<Metric>(s => s.Query(_ => query));
        var totalValue = metricInfo.Documents.Sum(metric => metric.Value);
        // Also covers an empty result, so the division below never runs with a count of zero.
        if (totalValue == 0)
        {
            return false;
        }

        LogMetric(totalValue / (double)metricInfo.Documents.Count);
        return true;
    }

    /// <summary>
    /// Estimates from the manifests about to be resolved instead of from this project's history.
    /// </summary>
    public async Task<bool> LogEstimatedScanTime(IEnumerable<ManifestResolvingConfiguration> manifests)
    {
        if (_elasticClient is null)
        {
            return InvalidElasticClient();
        }

        var packageManager = GetListOfPackageManagersToBeUsed(manifests);
        var expectedExecutionTime = await CalculateEstimatedScanTime(packageManager);
        if (expectedExecutionTime == 0)
        {
            return false;
        }

        LogMetric(expectedExecutionTime);
        return true;
    }

    /// <summary>
    /// Always returns false; the warning is written only when partial results are requested.
    /// </summary>
    private bool InvalidElasticClient()
    {
        if (_scanArguments.ShouldResolvePartialResults)
        {
            _logger.Warning("The ElasticClient is not defined");
        }

        return false;
    }

    /// <summary>
    /// All clauses are filters, so matching documents are selected without scoring; unlike the
    /// package-manager query, tenants are not excluded here.
    /// </summary>
    private QueryContainer CreateProjectIdQuery(string projectId)
    {
        return new QueryContainerDescriptor<Metric>()
            .Bool(b => b
                .Filter(
                    f => f.MatchPhrase(m => m
                        .Field("name")
                        .Query("ScanTime")),
                    f => f.MatchPhrase(t => t
                        .Field("environment")
                        .Query(_environment)),
                    f => f.MatchPhrase(t => t
                        .Field("service_name")
                        .Query("SourceResolverSF")),
                    f => f.MatchPhrase(t => t
                        .Field("dimensions.ProjectId")
                        .Query(projectId)),
                    f => f.DateRange(d => d
                        .Field("es_time")
                        .GreaterThanOrEquals(DateTime.UtcNow.Subtract(TimeSpan.FromDays(7)))
                        .LessThanOrEquals(DateTime.UtcNow))));
    }

    /// <summary>
    /// Each manifest adds its package manager's average once per occurrence, with queries cached
    /// per type. With npm at 40 and maven at 60, manifests [npm, npm, maven] give 140 from two
    /// queries. Types with no metrics are not cached and contribute nothing.
    /// </summary>
    private async Task<double> CalculateEstimatedScanTime(IEnumerable<DependencyType> packageManagers)
    {
        double result = 0;

        var time = new Dictionary<DependencyType, double>();
        foreach (var packageManager in packageManagers)
        {
            if (time.TryGetValue(packageManager, out var value))
            {
                result += value;
                continue;
            }

            var query = CreatePackageManagerScanTimeQuery(ResolvingModuleTypeConverter
                .DependencyTypeToResolvingModuleType(packageManager).ToString()
            );

            // Takes the ten most recent metrics by DateTime, so the average reflects recent runs
            // only.
            var searchResponse = await _elasticClient!.SearchAsync<Metric>(s =>
                s.Sort(q => q.Descending(m => m.DateTime))
                    .Query(_ => query)
                    .Size(10)
            );

            if (!searchResponse.Documents.Any())
            {
                _logger.Warning($"Metrics not collected for the package manager: {packageManager}");
                continue;
            }

            // Caching the value lets later manifests of the same type reuse it without another
            // search.
            value = searchResponse.Documents.Average(document => document.Value);
            time.Add(packageManager, value);
            result += value;
        }

        return result;
    }

    /// <summary>
    /// Covers a 30-day window, and each configured excluded tenant becomes a MustNot match on
    /// dimensions.TenantId.
    /// </summary>
    private QueryContainer CreatePackageManagerScanTimeQuery(string packageManager)
    {
        return new QueryContainerDescriptor<Metric>()
            .Bool(b => b
                .Filter(
                    f => f.MatchPhrase(m => m
                        .Field("name")
                        .Query("DependencyResolver")),
                    f => f.MatchPhrase(t => t
                        .Field("environment")
                        .Query(_environment)),
                    f => f.MatchPhrase(t => t
                        .Field("service_name")
                        .Query("SourceResolverSF")),
                    f => f.MatchPhrase(t => t
                        .Field("dimensions.PackageManager")
                        .Query(packageManager)),
                    f => f.DateRange(d => d
                        .Field("es_time")
                        .GreaterThanOrEquals(DateTime.UtcNow.Subtract(TimeSpan.FromDays(30)))
                        .LessThanOrEquals(DateTime.UtcNow)))
                .MustNot(_excludedTenants.Select(ExcludeTenant)));
    }

    private static IEnumerable<DependencyType> GetListOfPackageManagersToBeUsed(
        IEnumerable<ManifestResolvingConfiguration> manifests)
    {
        // Duplicates are kept on purpose, since repeated types are counted once per manifest in
        // the sum.
        return manifests.Select(manifest => manifest.ResolveOptions.DependencyType);
    }

    private static Func<QueryContainerDescriptor<Metric>, QueryContainer> ExcludeTenant(string tenant)
    {
        return f => f.MatchPhrase(m => m
            .Field("dimensions.TenantId")
            .Query(tenant));
    }

    /// <summary>
    /// Tags the estimate with project, scan and tenant so it can be matched to this scan.
    /// </summary>
    private void LogMetric(double expectedExecutionTime)
    {
        _logger.WriteMetric(new ExtendedMetric("ExpectedExecutionTime")
        {
            Dimensions = new Dictionary<string, string>
            {
                { "ProjectId", _scanArguments.ProjectId.ToString() },
                { "ScanId", _scanArguments.ScanId.ToString() },
                { "TenantId", _scanArguments.TenantId }
            },
            Measurements = new Dictionary<string, double>(),
            Value = expectedExecutionTime,
            Type = MetricType.Gauge
        });
    }
}
