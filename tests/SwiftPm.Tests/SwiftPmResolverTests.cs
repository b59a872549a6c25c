/*
 * Resolves the Swift Package Manager samples through the container built from
 * SwiftPmRegistrarModule and checks the outcomes. These are the full tree from the tool's JSON,
 * the fallback to pins, failures without a lock file or without swift, a lock file skipped beside
 * its manifest, and tool output that cannot be parsed. Every scan starts through the local
 * StartScan, which sets the scan's PATH. The constructor starts a default scan, and a test needing
 * other arguments starts another before resolving.
 */
using Autofac;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.SwiftPm;
using Peldera.SourceResolver.SwiftPm.DependencyResolution;
using SourceResolverFoundation.Tests;
using Xunit;

namespace SwiftPm.Tests;

/// <summary>
/// Samples/SwiftPm: App/Package.swift depends on swift-argument-parser and SwiftGit2, whose checkout
/// depends on ZIPFoundation, all pinned in App/Package.resolved (version 1); Offline/Package.swift
/// also depends on private-kit, which has no pin, so the tool cannot resolve it. Each test copies
/// the sample and resolves it through the container with the swift stand-in of stubs/swift on the
/// scan's PATH.
/// </summary>
public sealed class SwiftPmResolverTests : ResolverTestBase<SwiftPmRegistrarModule>
{
    private static readonly string StubPath = Path.Combine(RepositoryRoot, "stubs", "swift") + ":" + Environment.GetEnvironmentVariable("PATH");

    public SwiftPmResolverTests()
        : base(Path.Combine(RepositoryRoot, "tests", "SwiftPm.Tests", "Samples", "SwiftPm"))
    {
        StartScan(new ScanArguments());
    }

    [Fact]
    public async Task ResolvesThePackagesThatShowDependenciesPrints()
    {
        // The result is cast to DependencyResolutionResultV2 and its DependenciesPath is read, so
        // this scan asks for the new tree structure.
        StartScan(new ScanArguments { ShouldUseNewTreeStructure = true });
        var (resolver, options) = await ResolverAndOptions<SwiftPmResolveOptionsAnalyzer>("App/Package.swift");

        var result = (DependencyResolutionResultV2)await resolver.ResolveDependenciesNewTree(new ScanMetadataCollectionScope(), options, _project, "App/Package.swift");

        Assert.Equal(DependencyResolverStatus.Succedeed, result.DependencyResolverStatus);
        Assert.Equal(ResolvingModuleType.SwiftPm, result.ResolvingModuleType);
        Assert.Equal("App/Package.swift", result.PackageManagerFile);
        var dependencies = result.Dependencies.ToDictionary(d => d.Id.Name);
        // Names are owner:package. The sorted order matches the versions and directness below.
        // ZIPFoundation is the one indirect package, reached through SwiftGit2.
        Assert.Equal(new[] { "apple:swift-argument-parser", "SwiftGit2:SwiftGit2", "weichsel:ZIPFoundation" }, dependencies.Keys.OrderBy(n => n));
        Assert.Equal(new[] { "1.2.3", "0.10.1", "0.9.16" }, dependencies.Values.OrderBy(d => d.Id.Name).Select(d => d.Id.Version));
        Assert.Equal(new[] { true, true, false }, dependencies.Values.OrderBy(d => d.Id.Name).Select(d => d.IsDirect));
        Assert.DoesNotContain(result.Dependencies, d => d.IsDevelopment);
        Assert.Equal("https://github.com/weichsel/ZIPFoundation.git", dependencies["weichsel:ZIPFoundation"].AdditionalData.ResolvedUrl);
        // Maps a node ID back to its package name, so the edges of DependenciesPath can be
        // compared by name.
        string Name(Guid id) => result.Dependencies.Single(d => d.Id.NodeId == id).Id.Name;
        // SwiftGit2's node has ZIPFoundation as its only child, and swift-argument-parser has no
        // children.
        Assert.Equal(new[] { "weichsel:ZIPFoundation" }, result.DependenciesPath[dependencies["SwiftGit2:SwiftGit2"].Id.NodeId].Children.Keys.Select(Name));
        Assert.Empty(result.DependenciesPath[dependencies["apple:swift-argument-parser"].Id.NodeId].Children);
        // The tool needs the folder of every declared target; the resolver made them.
        Assert.True(Directory.Exists(Path.Combine(_project, "App", "Sources", "App")));
        Assert.True(Directory.Exists(Path.Combine(_project, "App", "Tests", "AppTests")));
    }

    [Fact]
    public async Task WhenTheToolFailsTheFallbackListsThePinsOfPackageResolved()
    {
        // Offline declares private-kit, which has no pin, so the stub tool fails. With the default
        // arguments the resolver then falls back to Package.resolved.
        var fallback = await Resolve("Offline/Package.swift");

        Assert.Equal(DependencyResolverStatus.SucceededWithFallback, fallback.DependencyResolverStatus);
        // Each pin becomes a direct top-level package with no children. A pin with no version,
        // like branch-kit, is listed as 'undefined'.
        Assert.Equal(new[] { ("apple:swift-argument-parser", "1.2.3"), ("example:branch-kit", "undefined") },
            fallback.Dependencies.Select(d => (d.Id.Name, d.Id.Version)).OrderBy(d => d.Name));
        Assert.All(fallback.Dependencies, d => Assert.True(d.IsDirect && !d.IsDevelopment && !d.Children.Any()));

        // With partial results turned off there is no fallback. The same failure is reported as
        // Failed, naming the command, with no packages.
        StartScan(new ScanArguments { ShouldResolvePartialResults = false });
        var failed = await Resolve("Offline/Package.swift");

        Assert.Equal(DependencyResolverStatus.Failed, failed.DependencyResolverStatus);
        Assert.Equal("Failed to run swift swift package show-dependencies --format json command", failed.Message);
        Assert.Empty(failed.Dependencies);
    }

    [Fact]
    public async Task AFallbackWithoutPackageResolvedIsFailed()
    {
        // Without the lock file, the failing tool leaves nothing to fall back on.
        File.Delete(Path.Combine(_project, "Offline", "Package.resolved"));

        var result = await Resolve("Offline/Package.swift");

        Assert.Equal(DependencyResolverStatus.Failed, result.DependencyResolverStatus);
        Assert.Equal("The necessary lock file does not exist", result.Message);
    }

    [Fact]
    public async Task WithoutSwiftTheEnvironmentIsNotSupported()
    {
        // This PATH leaves out stubs/swift, so the test relies on no swift being installed on the
        // machine.
        StartScan(new ScanArguments(), Environment.GetEnvironmentVariable("PATH"));

        var result = await Resolve("App/Package.swift");

        Assert.Equal(DependencyResolverStatus.EnvironmentNotSupported, result.DependencyResolverStatus);
        Assert.Equal("Swift Package Manager is not available", result.Message);
    }

    [Fact]
    public async Task APackageResolvedBesideItsManifestIsNotResolvedAgain()
    {
        // The analyzer pairs the manifest with the Package.resolved beside it and marks the lock
        // file itself as ignored. README.md gets no entry, which leaves two configurations.
        var configuration = await Analyzer<SwiftPmResolveOptionsAnalyzer>()
            .GenerateResolveOptions(new[] { "App/Package.swift", "App/Package.resolved", "App/README.md" }, _project, new ScanArguments());
        var manifestOptions = (SwiftPmResolveOptions)configuration.FileResolveConfigurations["App/Package.swift"];
        var lockOptions = (SwiftPmResolveOptions)configuration.FileResolveConfigurations["App/Package.resolved"];

        Assert.Equal(2, configuration.FileResolveConfigurations.Count);
        Assert.Equal(Path.Combine(_project, "App", "Package.resolved"), manifestOptions.LockFile);
        Assert.False(manifestOptions.ShouldBeIgnored);
        Assert.True(lockOptions.ShouldBeIgnored);

        // Resolving the ignored lock file anyway reports NotSupported while still naming it as the
        // file.
        var result = await ResolverFor(lockOptions)
            .ResolveDependencies(_project, "App/Package.resolved", lockOptions, new ScanMetadataCollectionScope());

        Assert.Equal(DependencyResolverStatus.NotSupported, result.DependencyResolverStatus);
        Assert.Equal("App/Package.resolved", result.PackageManagerFile);
    }

    [Fact]
    public void OutputThatIsNoJsonTreeGivesNoPackages()
    {
        // Output that is not the JSON tree still counts as success, but with no packages.
        var result = _scope.Resolve<ISwiftPmResultsBuilder>().GetResolutionResults("App/Package.swift",
            "Fetching https://github.com/apple/swift-argument-parser.git\nerror: the package graph could not be loaded");

        Assert.Equal(DependencyResolverStatus.Succedeed, result.DependencyResolverStatus);
        Assert.Empty(result.GetDependencies());
    }

    private void StartScan(ScanArguments scanArguments, string path = null)
    {
        scanArguments.EnvironmentVariables = new Dictionary<string, string> { ["PATH"] = path ?? StubPath };
        FoundationContainer.StartScanWithUser(_container, _project, scanArguments);
    }

    /// <summary>
    /// Resolves one manifest with options from the SwiftPm analyzer, through the base class's
    /// helper.
    /// </summary>
    private Task<DependencyResolutionResultV1> Resolve(string manifest) => Resolve<SwiftPmResolveOptionsAnalyzer>(manifest);
}
