/*
 * Checks how the registered aggregator turns per-manifest resolution results into one scan result:
 * dropping development dependencies, marking or dropping test dependencies, merging repeated
 * manifests, and deciding when the whole scan fails. Each test builds results in memory with the
 * Result and Dependency helpers and passes them through Aggregate. Aggregate first sets the scan
 * arguments and project context, because BuildSourceResolverResult takes no scan arguments, yet
 * its output changes with the ignore switches set there.
 */
using Autofac;
using Peldera.SourceResolver.DependenciesResolution;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Xunit;

namespace SourceResolver.Tests;

/// <summary>
/// The rules by which the scan's results are aggregated, through the aggregator the registrar
/// registers.
/// </summary>
public sealed class AggregationTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own container, which
    /// Dispose releases.
    /// </summary>
    private readonly IContainer _container = ScanHost.Build(new RecordingLogger());

    public void Dispose() => _container.Dispose();

    [Fact]
    public void DevelopmentDependenciesAreDroppedOnlyWhenTheScanIgnoresThem()
    {
        // The same two dependencies go through twice, once with default arguments and once with
        // IgnoreDevDependencies set, so any difference in the output comes from that switch alone.
        var kept = Aggregate(new ScanArguments(), Result("web/package.json", Dependency("react"), Dependency("jest", isDevelopment: true)));
        var dropped = Aggregate(new ScanArguments { IgnoreDevDependencies = true },
            Result("web/package.json", Dependency("react"), Dependency("jest", isDevelopment: true)));

        // Names sorts the dependency names, so the expected arrays are alphabetical and the order
        // the aggregator returns dependencies in does not matter.
        Assert.Equal(new[] { "jest", "react" }, Names(Assert.Single(kept.DependencyResolutionResults)));
        Assert.Equal(new[] { "react" }, Names(Assert.Single(dropped.DependencyResolutionResults)));
    }

    [Fact]
    public void AManifestUnderATestPathMarksItsDependenciesOrKeepsNoneWhenTestsAreIgnored()
    {
        // The test-path rule is expected to go by the manifest path: src/Test/pom.xml is marked,
        // while src/main/pom.xml, aggregated in the same call, is not.
        var marked = Aggregate(new ScanArguments(), Result("src/Test/pom.xml", Dependency("junit")), Result("src/main/pom.xml", Dependency("guava")));
        var emptied = Aggregate(new ScanArguments { IgnoreTestDependencies = true }, Result("src/Test/pom.xml", Dependency("junit")));

        var results = marked.DependencyResolutionResults.ToDictionary(r => r.PackageManagerFile);
        Assert.True(Assert.Single(results["src/Test/pom.xml"].GetDependencies()).IsTestDependency);
        Assert.False(Assert.Single(results["src/main/pom.xml"].GetDependencies()).IsTestDependency);
        // With IgnoreTestDependencies set, the manifest itself is still reported, but with no
        // dependencies left, rather than being dropped from the results.
        var emptiedManifest = Assert.Single(emptied.DependencyResolutionResults);
        Assert.Equal("src/Test/pom.xml", emptiedManifest.PackageManagerFile);
        Assert.Equal(0, emptiedManifest.GetDependenciesCount());
    }

    [Fact]
    public void ResultsForTheSameManifestAreMergedWithoutRepeatingADependency()
    {
        // Two lodash objects describe the same package in the two results, and each app points at
        // its own lodash through its children.
        var lodash = Dependency("lodash");
        var firstApp = Dependency("app", children: lodash.Id);
        var secondLodash = Dependency("lodash");
        var secondApp = Dependency("app", children: secondLodash.Id);
        var express = Dependency("express", children: secondLodash.Id);

        var result = Aggregate(new ScanArguments(),
            Result("package.json", firstApp, lodash), Result("package.json", secondApp, secondLodash, express));

        // Both results name package.json, so they collapse into one entry holding app, express and
        // lodash once each. The second app and lodash are dropped as repeats, and express, which
        // is new, is appended.
        var merged = Assert.Single(result.DependencyResolutionResults);
        Assert.Equal(new[] { "app", "express", "lodash" }, Names(merged));
        var mergedExpress = (ResolvedDependencyV1)merged.GetDependencies().Single(d => d.Id.Name == "express");
        // The child of the appended dependency points at the lodash that was kept.
        Assert.Equal(lodash.Id.NodeId, Assert.Single(mergedExpress.Children).NodeId);
    }

    [Fact]
    public void TheScanFailsOnlyWhenEveryManifestFailedOnTheLanguageVersionOrWasIgnored()
    {
        const string message = "The language version installed is not supported for project: app";
        var languageFailure = () => Result("a/requirements.txt", DependencyResolverStatus.Failure, message);
        var ignored = () => Result("b/requirements.txt", DependencyResolverStatus.Ignored);

        // Here one manifest failed with the language-version message and the other was ignored, so
        // the test expects InvalidLanguageVersionException. Adding one successful manifest keeps
        // all three results instead. A scan holding only an ignored manifest returns no
        // dependencies and does not throw.
        Assert.Throws<InvalidLanguageVersionException>(() => Aggregate(new ScanArguments(), languageFailure(), ignored()));
        var result = Aggregate(new ScanArguments(), languageFailure(), ignored(), Result("c/package.json", Dependency("react")));
        Assert.Equal(3, result.DependencyResolutionResults.Count);
        Assert.Empty(Aggregate(new ScanArguments(), ignored()).DependencyResolutionResults.SelectMany(r => r.GetDependencies()));
    }

    /// <summary>
    /// Sets the scan arguments before resolving the aggregator and passes an empty file list. Each
    /// result is wrapped in its own PackageManagerResolutionResults, as a resolver would return it.
    /// </summary>
    private SourceResolverResult Aggregate(ScanArguments scanArguments, params DependencyResolutionResult[] results)
    {
        ScanHost.StartScan(_container, "/project", scanArguments);
        return _container.Resolve<IResolutionResultsAggregator>().BuildSourceResolverResult(DateTime.UtcNow,
            new List<FileMetadata>(), results.Select(r => new PackageManagerResolutionResults(r)).ToList(), false, Guid.Empty);
    }

    /// <summary>
    /// Builds a successful Npm result for the manifest, holding the given dependencies.
    /// </summary>
    private static DependencyResolutionResult Result(string manifest, params ResolvedDependencyV1[] dependencies) =>
        new DependencyResolutionResultV1(dependencies)
        {
            PackageManagerFile = manifest, ResolvingModuleType = ResolvingModuleType.Npm, DependencyResolverStatus = DependencyResolverStatus.Success
        };

    /// <summary>
    /// Builds a result with only a status and a message and no dependencies; it is used for failed
    /// and ignored manifests.
    /// </summary>
    private static DependencyResolutionResult Result(string manifest, DependencyResolverStatus status, string message = "") =>
        new DependencyResolutionResultV1 { PackageManagerFile = manifest, DependencyResolverStatus = status, Message = message };

    /// <summary>
    /// Every dependency is version 1.0.0 of an Npm package; children link to other dependencies by
    /// their Id.
    /// </summary>
    private static ResolvedDependencyV1 Dependency(string name, bool isDevelopment = false, params ResolvedDependencyId[] children) =>
        new(name, "1.0.0", true, isDevelopment, ResolvingModuleType.Npm, children: children, targetFrameworks: new List<string>());

    private static IEnumerable<string> Names(DependencyResolutionResult result) =>
        result.GetDependencies().Select(d => d.Id.Name).OrderBy(n => n);
}
