/*
 * Runs whole scans through the source resolver on a temporary project folder, then checks the
 * manifests found, their statuses and dependencies, the analysed files and the logging. Each test
 * instance makes a uniquely named folder under the temp path and deletes it with its contents
 * afterwards. The container gets the test's RecordingLogger so that logged messages can be
 * checked. Scan passes the default execution environment and a fresh execution id, while the
 * logging test calls ScanProjectAsync directly with several environments.
 */
using Autofac;
using Newtonsoft.Json;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.SandboxManagement;
using Xunit;
using ISourceResolver = Peldera.SourceResolver.Interfaces.ISourceResolver;

namespace SourceResolver.Tests;

/// <summary>
/// Scans through ISourceResolver as SourceResolverRegistrar joins it, on folders made of the
/// resolver parts' samples: Go modules with the real go (offline through replace directives) and
/// SwiftPM with the swift stand-in of stubs/swift.
/// </summary>
public sealed class ScanTests : IDisposable
{
    private readonly string _project = Path.Combine(Path.GetTempPath(), "source-resolver-tests-" + Guid.NewGuid().ToString("N"));
    private readonly RecordingLogger _logger = new();
    private readonly IContainer _container;

    public ScanTests()
    {
        _container = ScanHost.Build(_logger);
        Directory.CreateDirectory(_project);
    }

    public void Dispose()
    {
        _container.Dispose();
        Directory.Delete(_project, true);
    }

    [Fact]
    public async Task AFolderScansToEveryManifestWithItsResolversStatusAndHonoursTheUserExcludes()
    {
        // Copies the Go and SwiftPM samples from the repository into go and swift, so the scan
        // works on copies and cannot change the samples.
        ScanHost.CopyDirectory(Path.Combine(ScanHost.RepositoryRoot, "tests", "GoModules.Tests", "Samples", "GoModules"), Path.Combine(_project, "go"));
        ScanHost.CopyDirectory(Path.Combine(ScanHost.RepositoryRoot, "tests", "SwiftPm.Tests", "Samples", "SwiftPm", "App"), Path.Combine(_project, "swift"));
        // The patterns exclude the Go sample's modules folder and SwiftPM's .build checkouts; both
        // are still expected in the results, only as UserExcluded. PATH puts the repository's
        // stubs/swift folder ahead of the inherited path, so a swift found there runs first.
        // GOPROXY=off stops go from downloading modules, and -mod=mod lets it update go.mod and
        // go.sum.
        var scanArguments = new ScanArguments
        {
            ExcludePatterns = new ScanFilePattern("*/modules/*, */.build/*"),
            EnvironmentVariables = new Dictionary<string, string>
            {
                ["PATH"] = Path.Combine(ScanHost.RepositoryRoot, "stubs", "swift") + ":" + Environment.GetEnvironmentVariable("PATH"),
                ["GOPROXY"] = "off",
                ["GOFLAGS"] = "-mod=mod"
            }
        };

        var result = await Scan(scanArguments);

        var results = result.DependencyResolutionResults.ToDictionary(r => r.PackageManagerFile);
        // Ordinal ordering makes the comparison independent of culture; the excluded manifests are
        // listed alongside the resolved ones.
        Assert.Equal(new[] { "go/app/go.mod", "go/app/go.sum", "go/modules/alpha/go.mod", "go/modules/beta/go.mod", "go/modules/gamma/go.mod",
                "go/partial/go.mod", "swift/.build/checkouts/SwiftGit2/Package.swift", "swift/.build/checkouts/ZIPFoundation/Package.swift",
                "swift/.build/checkouts/swift-argument-parser/Package.swift", "swift/Package.resolved", "swift/Package.swift" },
            results.Keys.OrderBy(k => k, StringComparer.Ordinal));
        // Go and SwiftPM report success with different status values, so each is checked against
        // its own.
        Assert.Equal(DependencyResolverStatus.SuccessfullyResolved, results["go/app/go.mod"].DependencyResolverStatus);
        Assert.Equal(new[] { "example.com/alpha", "example.com/beta", "example.com/gamma" },
            results["go/app/go.mod"].GetDependencies().Select(d => d.Id.Name).OrderBy(n => n));
        Assert.Equal(DependencyResolverStatus.Succedeed, results["swift/Package.swift"].DependencyResolverStatus);
        Assert.Equal(3, results["swift/Package.swift"].GetDependenciesCount());
        // Excluded manifests are picked out by path, and each must report UserExcluded with no
        // dependencies.
        foreach (var excluded in results.Values.Where(r => r.PackageManagerFile.Contains("/modules/") || r.PackageManagerFile.Contains("/.build/")))
        {
            Assert.Equal(DependencyResolverStatus.UserExcluded, excluded.DependencyResolverStatus);
            Assert.Equal(0, excluded.GetDependenciesCount());
        }

        // Every file that is not excluded is fingerprinted; the excluded manifests are analysed only.
        Assert.Equal(new[] { "go/app/go.mod", "go/app/go.sum", "go/partial/go.mod", "swift/Package.resolved", "swift/Package.swift" },
            result.AnalyzedFiles.Select(f => f.RelativePath).OrderBy(p => p, StringComparer.Ordinal));
        Assert.All(result.AnalyzedFiles, file => Assert.NotEmpty(file.Fingerprints));
        Assert.Equal(_project, result.ScanMetadata.ScanPath);
    }

    [Fact]
    public async Task AFolderHoldingAResolutionResultReturnsItInsteadOfBeingScanned()
    {
        // A go.mod sits beside the stored result, so the test can show it is not scanned: only the
        // stored manifest comes back.
        File.WriteAllText(Path.Combine(_project, "go.mod"), "module example.com/uploaded\n\ngo 1.19\n");
        var stored = new SourceResolverResult
        {
            DependencyResolutionResults = new[]
            {
                new DependencyResolutionResultV1(new[] { new ResolvedDependencyV1("left-pad", "1.3.0", true, false, ResolvingModuleType.Npm) })
                {
                    PackageManagerFile = "web/package.json", ResolvingModuleType = ResolvingModuleType.Npm,
                    DependencyResolverStatus = DependencyResolverStatus.Success
                }
            },
            ContainerResolutionResults = new ContainerResolutionResult(null, null)
        };
        // The stored result is serialised with the same JSON library under the file name the
        // resolver looks for.
        File.WriteAllText(Path.Combine(_project, ".cxsca-results.json"), JsonConvert.SerializeObject(stored));
        var sourceResolver = _container.Resolve<ISourceResolver>();

        var scanned = await Scan(new ScanArguments());
        var checkedResult = await sourceResolver.CheckIfScaResolverResult(new ScanArguments(), _project);
        // Once the file is deleted, the folder no longer holds a stored result and the check
        // returns null.
        File.Delete(Path.Combine(_project, ".cxsca-results.json"));
        var notAResult = await sourceResolver.CheckIfScaResolverResult(new ScanArguments(), _project);

        foreach (var result in new[] { scanned, checkedResult })
        {
            var single = Assert.Single(result.DependencyResolutionResults);
            Assert.Equal("web/package.json", single.PackageManagerFile);
            Assert.Equal("left-pad", Assert.Single(single.GetDependencies()).Id.Name);
        }

        Assert.Null(notAResult);

        // A result stored before the layers were keyed holds them as an array; it is still read.
        File.WriteAllText(Path.Combine(_project, ".cxsca-results.json"),
            """{"DependencyResolutionResults":[],"ContainerResolutionResults":{"ImagePaths":[],"Layers":[{"ParentLayerId":"","Packages":[]}]}}""");
        // The array form of Layers must load without throwing, and it comes back as empty Layers.
        var oldFormat = await sourceResolver.CheckIfScaResolverResult(new ScanArguments(), _project);
        Assert.Empty(oldFormat.ContainerResolutionResults.Layers);
    }

    [Fact]
    public async Task AScanWithoutUserExcludePatternsStillResolves()
    {
        File.WriteAllText(Path.Combine(_project, "go.mod"), "module example.com/plain\n\ngo 1.19\n");

        // ExcludePatterns is set to null explicitly, so the scan must cope with having no user
        // patterns at all.
        var result = await Scan(new ScanArguments { ExcludePatterns = null, EnvironmentVariables = new Dictionary<string, string> { ["GOPROXY"] = "off" } });

        Assert.Equal("go.mod", Assert.Single(result.DependencyResolutionResults).PackageManagerFile);
    }

    [Fact]
    public async Task TheExecutionEnvironmentInfoIsLoggedForEachEnvironmentPassed()
    {
        // Four environments are passed, and each is expected to log one message naming its
        // package-manager tool, in the order given.
        var environments = new[] { ExecutionEnvironment.Npm, ExecutionEnvironment.Cpan, ExecutionEnvironment.RubyGems, ExecutionEnvironment.CocoaPods };

        await _container.Resolve<ISourceResolver>().ScanProjectAsync(_project, InternalExecutionIdGenerator.GenerateInternalExecutionId(),
            new ScanArguments(), environments);

        var infoMessages = _logger.InfoMessages.Where(m => m.Contains(" version in execution environment ")).ToList();
        // The slice keeps everything up to and including the first ": ", so "npm version in
        // execution environment NPM: x.y.z" becomes its prefix. Only the NPM message must also end
        // in a three-part version.
        Assert.Equal(new[] { "npm version in execution environment NPM: ", "cpan version in execution environment CPAN: ",
                "gem version in execution environment RUBYGEMS: ", "pod version in execution environment COCOAPODS: " },
            infoMessages.Select(m => m[..(m.IndexOf(": ", StringComparison.Ordinal) + 2)]));
        Assert.Matches(@"NPM: \d+\.\d+\.\d+$", infoMessages[0]);
    }

    private Task<SourceResolverResult> Scan(ScanArguments scanArguments) =>
        _container.Resolve<ISourceResolver>().ScanProjectAsync(_project, InternalExecutionIdGenerator.GenerateInternalExecutionId(),
            scanArguments, new[] { ExecutionEnvironment.Default });
}
