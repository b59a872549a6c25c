/*
 * Checks the results path end to end. SaveResults zips a resolution result into the test bucket
 * and stores a pre-signed download address for the scan in Redis. It also publishes a completion
 * event on a global stream, and GetDependencyResolutionResults reads the saved results back. A
 * wrapper around the URL generator fails its first call, to show the save still produces a working
 * address.
 */
using System.IO.Compression;
using Autofac;
using CxSca.Storage.Abstractions;
using Newtonsoft.Json.Linq;
using Peldera.Distributed.Redis.Db;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.ResultsManagement;
using Peldera.SourceResolver.ResultsManagement.Redis;
using Xunit;

namespace SourceResolverResults.Tests;

/// <summary>
/// ResultsManager and RedisCachePublisher as the container joins them, against moto_server and Redis.
/// </summary>
public sealed class ResultsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance per test, so each test gets its own host, released in
    /// Dispose.
    /// </summary>
    private readonly ResultsHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task SavedResultsAreZippedToS3AndTheirUrlIsCachedAndPublishedForTheScan()
    {
        var scanId = Guid.NewGuid();
        var referenceScanId = Guid.NewGuid();
        var result = new SourceResolverResult
        {
            ScanMetadata = new ScanMetadata { DeltaScan = true, DeltaScanReferenceScanId = referenceScanId },
            DependencyResolutionResults = new[]
            {
                new DependencyResolutionResult(new[] { new ResolvedDependencyV1("left-pad", "1.3.0", true, false, ResolvingModuleType.Npm) })
                {
                    PackageManagerFile = "web/package.json", ResolvingModuleType = ResolvingModuleType.Npm,
                    DependencyResolverStatus = DependencyResolverStatus.Success
                }
            }
        };
        // The first download URL fails after the upload; the retry still has the zip.
        var generator = new FirstCallFails(_host.Scope.Resolve<IPreSignedUrlGenerator>());
        // The nested scope swaps in the failing generator for this manager only; other services
        // resolved from _host.Scope keep their own.
        var resultsManager = _host.Scope.BeginLifetimeScope(builder => builder.RegisterInstance<IPreSignedUrlGenerator>(generator))
            .Resolve<IResultsManager>();

        // Before anything is saved, the scan has no results.
        Assert.False(await resultsManager.CheckDependencyResolutionResults(scanId));
        await resultsManager.SaveResults(result, scanId);

        // The URL kept for the scan downloads the zip of the whole result.
        var url = await _host.Scope.Resolve<IRedisCachePublisher>().GetScanStatus(scanId);
        // The address names the bucket, the scan id and results.zip, followed by the query string
        // of the pre-signed address.
        Assert.StartsWith($"http://127.0.0.1:5000/{ResultsHost.Bucket}/{scanId}/results.zip?", url);
        using var http = new HttpClient();
        using var zip = new ZipArchive(new MemoryStream(await http.GetByteArrayAsync(url)));
        // The archive holds a single entry: the JSON of the whole saved result, delta-scan
        // metadata included.
        var stored = JObject.Parse(await new StreamReader(Assert.Single(zip.Entries).Open()).ReadToEndAsync());
        Assert.Equal(referenceScanId.ToString(), (string)stored["ScanMetadata"]!["DeltaScanReferenceScanId"]);

        Assert.True(await resultsManager.CheckDependencyResolutionResults(scanId));
        var readBack = Assert.Single((await resultsManager.GetDependencyResolutionResults(scanId))!);
        Assert.Equal("web/package.json", readBack.PackageManagerFile);
        Assert.Equal("left-pad", Assert.Single(readBack.GetDependencies()).Id.Name);

        // The completion event goes to the global stream, with the delta-scan reference.
        var database = _host.Scope.Resolve<IRedisDatabaseProvider>().GetDatabase();
        // The global stream may hold events from other scans, so the one entry mentioning this
        // scan id is picked out.
        var entries = await database.StreamRangeAsync("_Global:SourceResolverCompleted");
        var published = entries.SelectMany(entry => entry.Values).Select(value => value.Value.ToString())
            .Single(value => value.Contains(scanId.ToString()));
        Assert.Contains("COMPLETED", published);
        Assert.Contains(referenceScanId.ToString(), published);
    }

    /// <summary>
    /// Wraps a real generator; _calls++ == 0 is true only on the first call, which throws, and
    /// every later call is forwarded unchanged.
    /// </summary>
    private sealed class FirstCallFails(IPreSignedUrlGenerator generator) : IPreSignedUrlGenerator
    {
        private int _calls;

        public Task<Uri> GenerateDownloadUrlAsync(string path, TimeSpan validity) =>
            _calls++ == 0 ? throw new TimeoutException("transient") : generator.GenerateDownloadUrlAsync(path, validity);
    }
}
