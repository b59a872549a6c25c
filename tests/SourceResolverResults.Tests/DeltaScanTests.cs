/*
 * Copies the npm-lock sample into a "web" subfolder of a temporary project and scans it through
 * ISourceResolver on a host with delta scan on. Each Scan first installs a new delta-scan context
 * and afterwards hands back the DeltaScanInfo the scan filled in. KeepAsReference then does the
 * host's part: it stores the results and puts a ReferenceScan under every cache key of that info.
 * The first test shows that unchanged files are reused and changed files are resolved again. The
 * second shows that a reference with no stored results is not used and is removed from the cache.
 */
using Autofac;
using Peldera.Distributed.Cache;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.DeltaScan;
using Peldera.SourceResolver.Infrastructure.DeltaScanContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.ResultsManagement;
using Peldera.SourceResolver.SandboxManagement;
using SourceResolver.Tests;
using Xunit;
using ISourceResolver = Peldera.SourceResolver.Interfaces.ISourceResolver;

namespace SourceResolverResults.Tests;

/// <summary>
/// Scans through ISourceResolver with delta scan on, the host keeping each full scan as the
/// reference of its files in the Redis cache and its results in S3, as examples/ScanFolder does.
/// </summary>
public sealed class DeltaScanTests : IDisposable
{
    /// <summary>
    /// xunit makes a new instance for each test, so each test gets its own project folder and host.
    /// </summary>
    private readonly string _project = Path.Combine(Path.GetTempPath(), "delta-scan-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Every scan within one test carries this same project id.
    /// </summary>
    private readonly Guid _projectId = Guid.NewGuid();
    /// <summary>
    /// The TTL of one day comes back as info.DeltaScanTtl, which KeepAsReference turns into the
    /// lifetime of the cache entries.
    /// </summary>
    private readonly ResultsHost _host = new(("DeltaScanEnabled", "true"), ("IsCxOne", "true"), ("DeltaScanTtlInDays", "1"));

    public DeltaScanTests()
    {
        ScanHost.CopyDirectory(Path.Combine(ScanHost.RepositoryRoot, "tests", "NpmYarn.Tests", "Samples", "npm-lock"), Path.Combine(_project, "web"));
    }

    public void Dispose()
    {
        _host.Dispose();
        Directory.Delete(_project, true);
    }

    [Fact]
    public async Task ASecondScanOfTheUnchangedFilesSkipsResolutionAndNamesTheFirstAsItsReference()
    {
        // Three scans: a full first scan kept as the reference, a second over unchanged files, and
        // a third after package.json has been touched.
        var (first, firstInfo) = await Scan();
        await KeepAsReference(first, firstInfo);
        var (second, _) = await Scan();
        // A single added newline is enough to change the file, so the third scan is a full scan
        // again.
        File.AppendAllText(Path.Combine(_project, "web", "package.json"), "\n");
        var (third, _) = await Scan();

        Assert.False(first.ScanMetadata.DeltaScan);
        Assert.Equal(new[] { "is-even", "is-odd" }, Assert.Single(first.DependencyResolutionResults).GetDependencies()
            .Where(d => d.IsDirect).Select(d => d.Id.Name).OrderBy(n => n));
        Assert.True(second.ScanMetadata.DeltaScan);
        Assert.Equal(first.ScanMetadata.ScanArguments.ScanId, second.ScanMetadata.DeltaScanReferenceScanId);
        // The delta scan resolves nothing itself and logs why.
        Assert.Empty(second.DependencyResolutionResults);
        Assert.Contains("Skipped dependency resolution due to unchanged declared dependencies", _host.Logger.InfoMessages);
        Assert.False(third.ScanMetadata.DeltaScan);
        Assert.Single(third.DependencyResolutionResults);
    }

    [Fact]
    public async Task AReferenceWhoseResultsAreGoneFromStorageIsDroppedFromTheCache()
    {
        var (first, firstInfo) = await Scan();
        // The cache names the first scan as the reference even though its results were never
        // saved.
        await KeepAsReference(first, firstInfo, saveResults: false);

        var (second, secondInfo) = await Scan();

        Assert.False(second.ScanMetadata.DeltaScan);
        Assert.False(secondInfo.DeltaScanInfoDetails.PotentialDeltaScan);
        var cache = _host.Scope.Resolve<IDistributedCacheProvider>();
        // The whole-scan key and each package manager's key must all be empty after the second
        // scan.
        foreach (var key in firstInfo.PackageManagersDeltaScanInfoDetails.Values.Append(firstInfo.DeltaScanInfoDetails).Select(d => d.CacheKey))
        {
            Assert.Null(await cache.GetValue<ReferenceScan>(key));
        }
    }

    private async Task<(SourceResolverResult Result, DeltaScanInfo Info)> Scan()
    {
        // A new context for each scan keeps one scan's DeltaScanInfo apart from the next.
        var deltaScanContext = new DeltaScanContext();
        _host.Scope.Resolve<IDeltaScanContextProvider>().SetDeltaScanContext(deltaScanContext);
        var result = await _host.Scope.Resolve<ISourceResolver>().ScanProjectAsync(_project, InternalExecutionIdGenerator.GenerateInternalExecutionId(),
            new ScanArguments { TenantId = "tenant-a", ProjectId = _projectId }, new[] { ExecutionEnvironment.Default });
        return (result, deltaScanContext.DeltaScanInfo);
    }

    /// <summary>
    /// The host's part after a full scan: its results are saved and it becomes the reference of its
    /// files, as a whole and per package manager, for the delta-scan TTL.
    /// </summary>
    private async Task KeepAsReference(SourceResolverResult result, DeltaScanInfo info, bool saveResults = true)
    {
        var scanId = result.ScanMetadata.ScanArguments.ScanId;
        if (saveResults)
        {
            await _host.Scope.Resolve<IResultsManager>().SaveResults(result, scanId);
        }

        var cache = _host.Scope.Resolve<IDistributedCacheProvider>();
        // CreationDateTime uses local time.
        var reference = new ReferenceScan { ScanId = scanId, CreationDateTime = DateTime.Now };
        // The whole-scan details are appended to the per-package-manager details, so each of those
        // keys points at the same reference.
        foreach (var details in info.PackageManagersDeltaScanInfoDetails.Values.Append(info.DeltaScanInfoDetails))
        {
            // PutValue must report success, or the later scans would have no reference to find.
            Assert.True(await cache.PutValue(details.CacheKey, reference, TimeSpan.FromDays(info.DeltaScanTtl)));
        }
    }
}
