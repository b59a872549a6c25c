/*
 * Indexes metric documents into a stub Elasticsearch, then builds a host pointed at it and checks
 * the estimated scan time that the prediction service logs as a metric. The service is asked
 * twice: once with no manifests and once with four manifests of three package managers. Each
 * answer comes out as one recorded metric. The second test shows that an empty index, or a host
 * without an Elastic address, gives false and no metric.
 */
using System.Net.Http.Json;
using Autofac;
using Peldera.Logging.Metrics;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PredictScanTime;
using Xunit;

namespace SourceResolverResults.Tests;

/// <summary>
/// PredictScanTimeService with ScaElasticClient (NEST) as the container joins them, against the
/// Elasticsearch replacement of stubs/elasticsearch holding the metrics of earlier scans.
/// </summary>
public sealed class PredictScanTimeTests : IDisposable
{
    /// <summary>
    /// The stub needs basic authentication with the same user and password that Index sends and the
    /// host is given.
    /// </summary>
    private readonly StubServer _elastic = new("elasticsearch/elasticsearch.py", "--user", "metrics", "--password", "secret");
    private readonly ScanArguments _scanArguments = new() { ProjectId = Guid.NewGuid(), TenantId = "tenant-a" };

    public void Dispose() => _elastic.Dispose();

    [Fact]
    public async Task TheEstimateIsTheProjectsRecentMeanElseTheSumOfItsPackageManagersRecentMeans()
    {
        // Worked case: the project's scans from 1 and 2 days ago give (120+180)/2 = 150. The 900
        // from 10 days ago and the other project's 5000 do not count. Npm gives (30+50)/2 = 40,
        // because the 999 carrying TenantId 17 and the 700 from 40 days ago do not count. Maven
        // gives 60.
        await Index(
            Metric("ScanTime", 120, 1, ("ProjectId", _scanArguments.ProjectId.ToString())),
            Metric("ScanTime", 180, 2, ("ProjectId", _scanArguments.ProjectId.ToString())),
            Metric("ScanTime", 900, 10, ("ProjectId", _scanArguments.ProjectId.ToString())),
            Metric("ScanTime", 5000, 1, ("ProjectId", Guid.NewGuid().ToString())),
            Metric("DependencyResolver", 30, 1, ("PackageManager", ResolvingModuleType.Npm.ToString())),
            Metric("DependencyResolver", 50, 3, ("PackageManager", ResolvingModuleType.Npm.ToString())),
            Metric("DependencyResolver", 999, 3, ("PackageManager", ResolvingModuleType.Npm.ToString()), ("TenantId", "17")),
            Metric("DependencyResolver", 700, 40, ("PackageManager", ResolvingModuleType.Npm.ToString())),
            Metric("DependencyResolver", 60, 5, ("PackageManager", ResolvingModuleType.Maven.ToString())));
        // The host is built only after the documents are indexed.
        using var host = new ResultsHost(("ElasticHost", _elastic.Url), ("ElasticUsername", "metrics"), ("ElasticPassword", "secret"));
        host.StartScan(_scanArguments);
        var service = host.Scope.Resolve<IPredictScanTimeService>();

        Assert.True(await service.LogEstimatedScanTime());
        // Npm counts once per manifest, so 40 + 40 + 60 = 140. Gradle has no metrics, adds nothing
        // and logs a warning.
        Assert.True(await service.LogEstimatedScanTime(new[] { Manifest("a", DependencyType.Npm), Manifest("b", DependencyType.Npm),
            Manifest("c", DependencyType.Maven), Manifest("d", DependencyType.Gradle) }));

        // The metrics appear in the order of the calls: 150 without manifests, then 140 with them.
        Assert.Equal(new[] { 150d, 140d }, host.Logger.Metrics.Select(metric => metric.Value));
        Assert.All(host.Logger.Metrics, metric => Assert.Equal(("ExpectedExecutionTime", MetricType.Gauge, _scanArguments.ProjectId.ToString()),
            (metric.Name, metric.Type, metric.Dimensions["ProjectId"])));
        Assert.Contains($"Metrics not collected for the package manager: {DependencyType.Gradle}", host.Logger.WarningMessages);
    }

    [Fact]
    public async Task WithoutMetricsOrWithoutAnElasticHostNothingIsEstimated()
    {
        // Nothing is indexed in this test, and each test instance starts its own stub, so no
        // metrics are found.
        using (var host = new ResultsHost(("ElasticHost", _elastic.Url), ("ElasticUsername", "metrics"), ("ElasticPassword", "secret")))
        {
            host.StartScan(_scanArguments);
            Assert.False(await host.Scope.Resolve<IPredictScanTimeService>().LogEstimatedScanTime());
            Assert.Empty(host.Logger.Metrics);
        }

        // With no Elastic host, even a call with a manifest estimates nothing and logs a warning.
        using (var host = new ResultsHost(("ElasticHost", null)))
        {
            host.StartScan(_scanArguments);
            Assert.False(await host.Scope.Resolve<IPredictScanTimeService>().LogEstimatedScanTime(new[] { Manifest("a", DependencyType.Npm) }));
            Assert.Empty(host.Logger.Metrics);
            Assert.Contains("The ElasticClient is not defined", host.Logger.WarningMessages);
        }
    }

    /// <summary>
    /// The resolver in the options is named after the dependency type.
    /// </summary>
    private static ManifestResolvingConfiguration Manifest(string folder, DependencyType type) =>
        new($"{folder}/manifest", new ResolveOptions(type, type.ToString()), false);

    /// <summary>
    /// es_time is set daysAgo days before now in round-trip format, and the dimensions become a
    /// nested object.
    /// </summary>
    private static object Metric(string name, int value, int daysAgo, params (string Name, string Value)[] dimensions) => new Dictionary<string, object>
    {
        ["name"] = name,
        ["value"] = value,
        ["es_time"] = DateTime.UtcNow.AddDays(-daysAgo).ToString("O"),
        ["service_name"] = "SourceResolverSF",
        ["environment"] = "PPE",
        ["dimensions"] = dimensions.ToDictionary(d => d.Name, d => d.Value)
    };

    private async Task Index(params object[] documents)
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String("metrics:secret"u8.ToArray()));
        // Each document is posted to this month's metrics-yyyy.MM index, and any status other than
        // success fails the test.
        foreach (var document in documents)
        {
            (await http.PostAsJsonAsync($"{_elastic.Url}/metrics-{DateTime.UtcNow:yyyy.MM}/_doc", document)).EnsureSuccessStatusCode();
        }
    }
}
