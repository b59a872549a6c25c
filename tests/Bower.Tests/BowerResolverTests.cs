/*
 * Runs the Bower resolver end to end on a copy of the sample project. It checks both result
 * shapes: V1 from ResolveDependencies and V2 from ResolveDependenciesNewTree. It also covers the
 * statuses for partial, private, failing and missing-tool cases. The constructor starts a scan
 * whose PATH puts the bower-dependency-tree stub first, then runs the real bower install offline
 * in app, failing at once on a non-zero exit. Tests call StartScan again to change scan arguments
 * or PATH, and each Resolve analyzes the options anew.
 */
using Autofac;
using Newtonsoft.Json.Linq;
using Peldera.SourceResolver.Bower;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using SourceResolverFoundation.Tests;
using Xunit;

namespace Bower.Tests;

/// <summary>
/// Samples/Bower: app/bower.json needs alpha (which needs beta) and delta (which needs beta), and
/// gamma for development; the components are local folders under packages/, and the .bowerrc above
/// app sends them to app/web_components. Each test copies the sample, installs it with the real
/// bower and resolves it through the container with stubs/bower-dependency-tree on the scan's PATH.
/// </summary>
public sealed class BowerResolverTests : ResolverTestBase<BowerRegistrarModule>
{
    /// <summary>
    /// The stub folder goes before the inherited PATH, joined with ':' as Unix PATH lists are, so
    /// the stub's bower-dependency-tree is found first.
    /// </summary>
    private static readonly string StubPath = Path.Combine(RepositoryRoot, "stubs", "bower-dependency-tree") + ":" + Environment.GetEnvironmentVariable("PATH");

    public BowerResolverTests()
        : base(Path.Combine(RepositoryRoot, "tests", "Bower.Tests", "Samples", "Bower"))
    {
        StartScan(new ScanArguments());
        var install = _scope.Resolve<ICommandExecutor>()
            .ExecuteCommand(new CommandRequest(Path.Combine(_project, "app"), "bower install --offline --allow-root --silent")).Result;
        Assert.True(install.ExitCode == 0, install.Error);
    }

    [Fact]
    public async Task ResolvesTheProductionComponentsWithTheirDependencies()
    {
        var result = await Resolve();

        Assert.Equal(DependencyResolverStatus.Success, result.DependencyResolverStatus);
        Assert.Equal(ResolvingModuleType.JavaScript, result.ResolvingModuleType);
        Assert.Equal("app/bower.json", result.PackageManagerFile);
        // Grouping by name keeps one entry per component in case one, such as beta under both
        // alpha and delta, appears more than once.
        var dependencies = result.Dependencies.GroupBy(d => d.Id.Name).ToDictionary(g => g.Key, g => g.First());
        Assert.Equal(new[] { "alpha", "beta", "delta" }, dependencies.Keys.OrderBy(n => n));
        Assert.Equal(new[] { "1.2.0", "2.0.1", "0.4.0" }, new[] { "alpha", "beta", "delta" }.Select(n => dependencies[n].Id.Version));
        Assert.Equal(new[] { "alpha", "delta" }, dependencies.Values.Where(d => d.IsDirect).Select(d => d.Id.Name).OrderBy(n => n));
        Assert.Equal(new[] { "beta" }, dependencies["alpha"].Children.Select(c => c.Name));
        Assert.Equal(new[] { "beta" }, dependencies["delta"].Children.Select(c => c.Name));
        // gamma is only a development dependency, so it must not appear at all.
        Assert.DoesNotContain(result.Dependencies, d => d.IsDevelopment);
    }

    [Fact]
    public async Task TheNewTreeHoldsTheSamePaths()
    {
        var (resolver, options) = await ResolverAndOptions();

        var result = (DependencyResolutionResultV2)await resolver.ResolveDependenciesNewTree(new ScanMetadataCollectionScope(), options, _project, "app/bower.json");

        Assert.Equal(DependencyResolverStatus.Success, result.DependencyResolverStatus);
        // The V2 result keys its path tree by node ids; Name maps an id back to its component
        // name.
        string Name(Guid id) => result.Dependencies.Single(d => d.Id.NodeId == id).Id.Name;
        Assert.Equal(new[] { "alpha", "delta" }, result.DependenciesPath.Keys.Select(Name).OrderBy(n => n));
        Assert.All(result.DependenciesPath.Values, path => Assert.Equal(new[] { "beta" }, path.Children.Keys.Select(Name)));
        Assert.Equal("2.0.1", result.Dependencies.First(d => d.Id.Name == "beta").Id.Version);
    }

    [Fact]
    public async Task AComponentThatCannotBeResolvedLeavesTheOthersAsPartialResults()
    {
        // Deleting the installed delta folder makes delta unresolvable while alpha and beta stay
        // installed.
        Directory.Delete(Path.Combine(_project, "app", "web_components", "delta"), true);

        var partial = await Resolve();

        Assert.Equal(DependencyResolverStatus.SuccessPartialResult, partial.DependencyResolverStatus);
        // The order alpha then beta, with flags true then false, shows that beta is kept as
        // alpha's child rather than as a direct dependency.
        Assert.Equal(new[] { "alpha", "beta" }, partial.Dependencies.Select(d => d.Id.Name));
        Assert.Equal(new[] { true, false }, partial.Dependencies.Select(d => d.IsDirect));

        // Restarting the scan with ShouldResolvePartialResults off turns the same missing folder
        // into a full failure with no dependencies.
        StartScan(new ScanArguments { ShouldResolvePartialResults = false });
        var failed = await Resolve();

        Assert.Equal(DependencyResolverStatus.FailedToResolve, failed.DependencyResolverStatus);
        Assert.Contains("Failed to resolve bower dependencies", failed.Message);
        Assert.Empty(failed.Dependencies);
    }

    [Fact]
    public async Task AUrlSourceWithATargetIsReportedAsAnInaccessiblePrivateArtifactory()
    {
        var manifestPath = Path.Combine(_project, "app", "bower.json");
        var manifest = JObject.Parse(File.ReadAllText(manifestPath));
        // A URL source with a '#' target is added as zeta; with it present, the whole result is
        // PrivateArtifactoryInaccessible and empty rather than partial.
        manifest["dependencies"]!["zeta"] = "https://artifactory.example/zeta.zip#1.0.0";
        File.WriteAllText(manifestPath, manifest.ToString());

        var result = await Resolve();

        Assert.Equal(DependencyResolverStatus.PrivateArtifactoryInaccessible, result.DependencyResolverStatus);
        Assert.Empty(result.Dependencies);
    }

    [Fact]
    public async Task MissingToolsGiveTheStatusesTheResolverSets()
    {
        // With PATH set to a folder that does not exist, neither bower nor the tree tool can be
        // found; both result shapes then report FailureNoPackageFile.
        StartScan(new ScanArguments(), "/nonexistent");
        var (resolver, options) = await ResolverAndOptions();

        var withoutBower = await Resolve();
        var withoutBowerNewTree = await resolver.ResolveDependenciesNewTree(new ScanMetadataCollectionScope(), options, _project, "app/bower.json");

        Assert.Equal(DependencyResolverStatus.FailureNoPackageFile, withoutBower.DependencyResolverStatus);
        Assert.Equal(DependencyResolverStatus.FailureNoPackageFile, withoutBowerNewTree.DependencyResolverStatus);

        // The inherited PATH, without the stub folder in front, gives FailedToResolve with no
        // dependencies.
        StartScan(new ScanArguments(), Environment.GetEnvironmentVariable("PATH"));
        var withoutTreeTool = await Resolve();

        Assert.Equal(DependencyResolverStatus.FailedToResolve, withoutTreeTool.DependencyResolverStatus);
        Assert.Empty(withoutTreeTool.Dependencies);
    }

    [Fact]
    public void TreeLinesGiveRowsByTheirDepthAndOtherLinesNone()
    {
        // Depth comes from the tree drawing before the name, so the nested line's larger prefix
        // gives a larger Hierarchy. '#' splits name from version, and the trailing "(latest is
        // ...)" note is not part of the version.
        var top = BowerTextTreeRow.Parse("├─┬ alpha#1.2.0");
        var nested = BowerTextTreeRow.Parse("│ └── beta#2.0.1 (latest is 2.1.0)");

        Assert.Equal(("alpha", "1.2.0"), (top.Name, top.Version));
        Assert.Equal(("beta", "2.0.1"), (nested.Name, nested.Version));
        Assert.True(nested.Hierarchy > top.Hierarchy);
        // Empty lines and bower's message lines give null rather than a row.
        Assert.Null(BowerTextTreeRow.Parse(""));
        Assert.Null(BowerTextTreeRow.Parse("bower ENOTFOUND Package delta=../packages/delta not found"));
    }

    private void StartScan(ScanArguments scanArguments, string path = null)
    {
        // PATH is the only environment variable the scan gets; a null path means the stub path.
        scanArguments.EnvironmentVariables = new Dictionary<string, string> { ["PATH"] = path ?? StubPath };
        FoundationContainer.StartScanWithUser(_container, _project, scanArguments);
    }

    private async Task<(IDependencyResolver resolver, ResolveOptions options)> ResolverAndOptions()
    {
        // The analyzer must find the .bowerrc at the project root, one level above app, as the
        // config file.
        var (resolver, options) = await ResolverAndOptions<BowerResolveOptionsAnalyzer>("app/bower.json", "app/readme.md");
        Assert.Equal(Path.Combine(_project, ".bowerrc"), ((BowerResolveOptions)options).ConfigFilePath);
        return (resolver, options);
    }

    private async Task<DependencyResolutionResultV1> Resolve()
    {
        var (resolver, options) = await ResolverAndOptions();
        return (DependencyResolutionResultV1)await resolver.ResolveDependencies(_project, "app/bower.json", options, new ScanMetadataCollectionScope());
    }
}
