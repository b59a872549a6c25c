/*
 * Stores the evidences of one fixed SourceResolverResult through the scan-results provider against
 * a stub service. It then reads each kind back over HTTP by scan id: manifests, dependencies,
 * warnings and fingerprints. The tests cover a plain store and its failure, the hashing of
 * matching package names, and a delta scan built on a reference. Provider() resolves the provider
 * again on each call, so a later call runs with environment variables a test has just changed.
 * These variables are process-wide, and this assembly runs its tests without parallelization.
 */
using System.Security.Cryptography;
using System.Text;
using Autofac;
using Newtonsoft.Json.Linq;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.Infrastructure.ScanMetadata.Fingerprints;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.ScanResults;
using Xunit;

namespace SourceResolverResults.Tests;

/// <summary>
/// ScanResultsProvider with its client and the obfuscator around it, as the container joins them,
/// against the scan-results replacement of stubs/scan-results.
/// </summary>
public sealed class EvidencesTests : IDisposable
{
    private readonly StubServer _scanResults = new("scan-results/scan_results.py");
    private readonly ResultsHost _host;
    private readonly HttpClient _http = new();

    public EvidencesTests()
    {
        _host = new ResultsHost(("ScanResultsServiceUrl", _scanResults.Url));
    }

    public void Dispose()
    {
        _host.Dispose();
        _scanResults.Dispose();
        _http.Dispose();
    }

    [Fact]
    public async Task AScansEvidencesArePostedOnceEachAndAFailingPostIsAStoreFailure()
    {
        var scanId = Guid.NewGuid();
        _host.StartScan(new ScanArguments { TenantId = "tenant-a" });

        await Provider().StoreEvidencesAsync(scanId, Result());

        // The first result of a manifest wins; results of no module are left out.
        var manifest = Assert.Single(await Evidences(scanId, "manifests"));
        // The count is 2 for acme-core and left-pad. acme-util is only a child id of acme-core and
        // is not stored as a dependency.
        Assert.Equal(("web/package.json", "Success", 2), ((string)manifest["manifestPath"], (string)manifest["status"], (int)manifest["dependenciesCount"]));
        Assert.Equal(new[] { "acme-core@1.0.0", "left-pad@1.3.0" }, (await Evidences(scanId, "dependencies"))
            .Select(d => $"{d["name"]}@{d["version"]}").OrderBy(d => d));
        // acme-core is the only dependency marked PotentialPrivate, and the single warning names
        // it.
        Assert.Equal("acme-core", (string)Assert.Single(await Evidences(scanId, "warnings"))["packageName"]);
        var fingerprint = Assert.Single(await Evidences(scanId, "fingerprints"));
        // The expected fingerprint is the one File builds for the manifest's content.
        Assert.Equal(("web/package.json", "Sha1", "3f786850e387550fdab836ed7e6dc881de23001b"),
            ((string)fingerprint["path"], (string)fingerprint["type"], (string)fingerprint["value"]));

        // Port 1 on the loopback address makes the post fail. The failure must come out as a
        // ScanException whose inner exception is the HttpRequestException.
        Environment.SetEnvironmentVariable("ScanResultsServiceUrl", "http://127.0.0.1:1");
        var failure = await Assert.ThrowsAnyAsync<ScanException>(() => Provider().StoreEvidencesAsync(Guid.NewGuid(), Result()));
        Assert.IsType<HttpRequestException>(failure.InnerException);
    }

    [Fact]
    public async Task MatchingPackageNamesAreStoredAsTheirTenantSaltedHashWhenObfuscationIsOn()
    {
        var scanId = Guid.NewGuid();
        var plainScanId = Guid.NewGuid();
        // The pattern is set on the arguments that StartScan returns.
        var scanArguments = _host.StartScan(new ScanArguments { TenantId = "tenant-a" });
        scanArguments.ProjectSettings.ObfuscatePackagesPattern = "^acme-";

        // The first store runs without the flag, under its own scan id, for the comparison at the
        // end.
        await Provider().StoreEvidencesAsync(plainScanId, Result());
        // The flag is on only around the second store and is cleared in finally, so later tests
        // run without it.
        Environment.SetEnvironmentVariable("ScaObfuscationEnabled", "true");
        try
        {
            await Provider().StoreEvidencesAsync(scanId, Result());
        }
        finally
        {
            Environment.SetEnvironmentVariable("ScaObfuscationEnabled", null);
        }

        // Worked input: the module type name, a dash, the name, a dash, the version, a colon, then
        // the tenant, as in "Npm-acme-core-1.0.0:tenant-a". It is hashed with SHA-256 and written
        // as lowercase hex. The stored version becomes 0.0.0, and left-pad does not match ^acme-
        // and keeps its name.
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"{ResolvingModuleType.Npm}-acme-core-1.0.0:tenant-a")));
        Assert.Equal(new[] { $"{hash}@0.0.0", "left-pad@1.3.0" }, (await Evidences(scanId, "dependencies"))
            .Select(d => $"{d["name"]}@{d["version"]}").OrderBy(d => d));
        Assert.Equal(hash, (string)Assert.Single(await Evidences(scanId, "warnings"))["packageName"]);
        // Without the flag the pattern changes nothing.
        Assert.Contains("acme-core", (await Evidences(plainScanId, "dependencies")).Select(d => (string)d["name"]));
    }

    [Fact]
    public async Task ADeltaScanCopiesTheReferenceScansEvidencesAndPostsOnlyItsFingerprints()
    {
        var referenceScanId = Guid.NewGuid();
        var deltaScanId = Guid.NewGuid();
        _host.StartScan(new ScanArguments { TenantId = "tenant-a" });
        var provider = Provider();
        await provider.StoreEvidencesAsync(referenceScanId, Result());

        // The reference's evidences are copied under the new id first, and then the delta store
        // adds only a new yarn.lock file with no resolution results.
        await provider.CopyScanEvidencesDeltaScanAsync(referenceScanId, deltaScanId);
        await provider.StoreEvidencesDeltaScanAsync(deltaScanId, new SourceResolverResult { AnalyzedFiles = new[] { File("web/yarn.lock", "b") } });

        Assert.Equal("web/package.json", (string)Assert.Single(await Evidences(deltaScanId, "manifests"))["manifestPath"]);
        Assert.Equal(2, (await Evidences(deltaScanId, "dependencies")).Count);
        // Only the delta's own fingerprint is there, because the reference's package.json
        // fingerprint is not copied.
        Assert.Equal("web/yarn.lock", (string)Assert.Single(await Evidences(deltaScanId, "fingerprints"))["path"]);
        // Copying from a scan id that has no stored evidences throws.
        await Assert.ThrowsAnyAsync<ScanException>(() => provider.CopyScanEvidencesDeltaScanAsync(Guid.NewGuid(), deltaScanId));
    }

    private IScanResultsProvider Provider() => _host.Scope.Resolve<IScanResultsProvider>();

    private async Task<JArray> Evidences(Guid scanId, string kind) =>
        JArray.Parse(await _http.GetStringAsync($"{_scanResults.Url}/api/scans/{scanId}/{kind}"));

    /// <summary>
    /// Two results share one manifest: the succeeding one comes first and the failing one is
    /// dropped. The third has module type None and is left out.
    /// </summary>
    private static SourceResolverResult Result()
    {
        var acme = new ResolvedDependencyV1("acme-core", "1.0.0", true, false, ResolvingModuleType.Npm) { PotentialPrivate = true };
        acme.AddChild(new ResolvedDependencyId("acme-util", "2.0.0"));
        return new SourceResolverResult
        {
            ScanMetadata = new ScanMetadata(),
            AnalyzedFiles = new[] { File("web/package.json", "a") },
            DependencyResolutionResults = new[]
            {
                new DependencyResolutionResult(new[] { acme, new ResolvedDependencyV1("left-pad", "1.3.0", true, false, ResolvingModuleType.Npm) })
                {
                    PackageManagerFile = "web/package.json", ResolvingModuleType = ResolvingModuleType.Npm,
                    DependencyResolverStatus = DependencyResolverStatus.Success
                },
                new DependencyResolutionResult
                {
                    PackageManagerFile = "web/package.json", ResolvingModuleType = ResolvingModuleType.Npm,
                    DependencyResolverStatus = DependencyResolverStatus.Failed
                },
                new DependencyResolutionResult
                {
                    PackageManagerFile = "other/pom.xml", ResolvingModuleType = ResolvingModuleType.None,
                    DependencyResolverStatus = DependencyResolverStatus.Failed
                }
            }
        };
    }

    /// <summary>
    /// The size is the content's length, and the Sha1 value is taken over the content with a
    /// newline appended, in lowercase hex.
    /// </summary>
    private static FileMetadata File(string path, string content) => new(path, content.Length, new[]
    {
        new Fingerprint { Type = FingerprintType.Sha1, Value = Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(content + "\n"))) }
    });
}
