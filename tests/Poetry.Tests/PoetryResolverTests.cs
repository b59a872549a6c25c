/*
 * Runs the Poetry resolver through the container on the sample projects and checks statuses,
 * messages, trees and development flags, then tests the tree and version parsers on their own. The
 * constructor starts a default scan, and tests needing a new tree, another PATH or a reset call
 * StartScan again before Resolve. Resolve runs PoetryResolveOptionsAnalyzer for one file and hands
 * that file's options to the resolver chosen for them. Results are DependencyResolutionResultV1
 * unless ShouldUseNewTreeStructure is set.
 */
using Autofac;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.Poetry;
using Peldera.SourceResolver.Poetry.Models;
using Peldera.SourceResolver.Poetry.Services;
using SourceResolverFoundation.Tests;
using Xunit;

namespace Poetry.Tests;

/// <summary>
/// Samples: app/pyproject.toml needs alpha (which needs beta, which needs gamma) and delta, and
/// epsilon in its dev group, all local path dependencies under packages/ (PyPI is not reachable);
/// locked/ is the same project with its poetry.lock. Each test copies the samples and resolves them
/// through the container with Debian's poetry. The scan's environment keeps Poetry's virtual
/// environments and cache in the copy, and gives Poetry a non-UTF-8 output (PYTHONIOENCODING), on
/// which it prints its tree with the ASCII branches that the tree parser reads.
/// </summary>
public sealed class PoetryResolverTests : ResolverTestBase<PoetryRegistrarModule>
{
    private static readonly string DebianPath = "/usr/bin:" + Environment.GetEnvironmentVariable("PATH");

    public PoetryResolverTests()
        : base(Path.Combine(RepositoryRoot, "tests", "Poetry.Tests", "Samples"))
    {
        StartScan(new ScanArguments());
    }

    [Fact]
    public async Task InstallsAProjectWithoutALockFileAndResolvesItsTree()
    {
        var result = (DependencyResolutionResultV1)await Resolve("app/pyproject.toml");

        Assert.Equal(DependencyResolverStatus.FullResolved, result.DependencyResolverStatus);
        Assert.Equal(ResolvingModuleType.PoetryDependencyResolver, result.ResolvingModuleType);
        Assert.Equal("app/pyproject.toml", result.PackageManagerFile);
        Assert.Equal(string.Empty, result.Message);
        // Without a lock file the resolver installs the project, and Poetry leaves a poetry.lock
        // beside pyproject.toml.
        Assert.True(File.Exists(Path.Combine(_project, "app", "poetry.lock")));
        var dependencies = result.Dependencies.ToDictionary(d => d.Id.Name);
        Assert.Equal(new[] { "alpha", "beta", "delta", "epsilon", "gamma" }, dependencies.Keys.OrderBy(n => n));
        // Versions follow the sorted names: alpha 1.0.0, beta 1.2.0, delta 2.0.0, epsilon 0.5.0
        // and gamma 0.3.0.
        Assert.Equal(new[] { "1.0.0", "1.2.0", "2.0.0", "0.5.0", "0.3.0" }, dependencies.Keys.OrderBy(n => n).Select(n => dependencies[n].Id.Version));
        Assert.Equal(new[] { "alpha", "delta", "epsilon" }, dependencies.Values.Where(d => d.IsDirect).Select(d => d.Id.Name).OrderBy(n => n));
        // The dev-group dependency is both direct and marked as development; the others are not
        // marked as development.
        Assert.Equal(new[] { "epsilon" }, dependencies.Values.Where(d => d.IsDevelopment).Select(d => d.Id.Name));
        Assert.Equal(new[] { "beta" }, dependencies["alpha"].Children.Select(c => c.Name));
        Assert.Equal(new[] { "gamma" }, dependencies["beta"].Children.Select(c => c.Name));
    }

    [Fact]
    public async Task ALockedProjectIsReadFromItsLockFileIntoTheNewTree()
    {
        StartScan(new ScanArguments { ShouldUseNewTreeStructure = true });

        var result = (DependencyResolutionResultV2)await Resolve("locked/pyproject.toml");

        Assert.Equal(DependencyResolverStatus.FullResolved, result.DependencyResolverStatus);
        string Name(Guid id) => result.Dependencies.Single(d => d.Id.NodeId == id).Id.Name;
        // The top-level nodes of the tree are the three direct dependencies, the dev one included.
        Assert.Equal(new[] { "alpha", "delta", "epsilon" }, result.DependenciesPath.Keys.Select(Name).OrderBy(n => n));
        var beta = Assert.Single(result.DependenciesPath.Single(p => Name(p.Key) == "alpha").Value.Children);
        Assert.Equal("beta", Name(beta.Key));
        Assert.Equal("gamma", Name(Assert.Single(beta.Value.Children).Key));
        Assert.Equal(new[] { "epsilon" }, result.Dependencies.Where(d => d.IsDevelopment).Select(d => d.Id.Name));
        Assert.Equal("0.3.0", result.Dependencies.Single(d => d.Id.Name == "gamma").Id.Version);

        // The lock file itself is not resolved: it is skipped as not primary and yields an empty
        // result.
        var lockFile = await Resolve("locked/poetry.lock");

        Assert.Equal(DependencyResolverStatus.SkippedDueToNotPrimaryFile, lockFile.DependencyResolverStatus);
        Assert.Empty(((DependencyResolutionResultV2)lockFile).Dependencies);
    }

    [Fact]
    public async Task FailuresGiveTheStatusesTheResolverSets()
    {
        // With no poetry on PATH the status is MissingDependencies, not an error.
        StartScan(new ScanArguments(), "/nonexistent");
        var withoutPoetry = await Resolve("app/pyproject.toml");

        Assert.Equal(DependencyResolverStatus.MissingDependencies, withoutPoetry.DependencyResolverStatus);
        Assert.Equal("Poetry is not available", withoutPoetry.Message);

        // Starts a default scan again, so the PATH is the Debian one for the install failure.
        StartScan(new ScanArguments());
        // Adds a path dependency on packages/zeta, which the samples do not hold, so Poetry's
        // install command fails.
        File.AppendAllText(Path.Combine(_project, "app", "pyproject.toml"), "zeta = { path = \"../packages/zeta\", develop = true }\n");
        var failedInstall = await Resolve("app/pyproject.toml");

        Assert.Equal(DependencyResolverStatus.ErrorResolved, failedInstall.DependencyResolverStatus);
        Assert.Equal("Poetry dependencies tree generator fail to execute command to install dependencies", failedInstall.Message);
        Assert.Empty(((DependencyResolutionResultV1)failedInstall).Dependencies);
    }

    [Fact]
    public void TreeAndListLinesGiveRowsAndVersions()
    {
        // A top-level package line is depth 0, '|-- ' or '`-- ' is depth 1, and each '|   ' before
        // it adds a level, so gamma is depth 2. The 'Creating virtualenv' line gives no row, and
        // the circular-dependency note does not stop delta's row.
        var rows = PoetryTextTreeRow.Parse(
            "Creating virtualenv app-x in /tmp\nalpha 1.0.0 A package\n|-- beta *\n|   `-- gamma >=0.1 \n`-- delta ^2.0 (circular dependency aborted here)\nepsilon 0.5.0\n");
        // The list output yields name and version, skipping the '(!)' marker, the virtualenv line
        // and blank lines.
        var versions = _scope.Resolve<IPoetryDependenciesVersionsParserService>().ParseDependenciesVersions(
            "Creating virtualenv app-x in /tmp\nalpha   (!) 1.0.0 ../packages/alpha\nbeta    1.2.0 A package\n\n");

        Assert.Equal(new[] { ("alpha", 0), ("beta", 1), ("gamma", 2), ("delta", 1), ("epsilon", 0) }, rows.Select(r => (r.Name, r.Hierarchy)));
        Assert.Equal(new Dictionary<string, string> { ["alpha"] = "1.0.0", ["beta"] = "1.2.0" }, versions);
    }

    /// <summary>
    /// Replaces the arguments' environment with these four variables before starting the scan with
    /// the container.
    /// </summary>
    private void StartScan(ScanArguments scanArguments, string path = null)
    {
        scanArguments.EnvironmentVariables = new Dictionary<string, string>
        {
            ["PATH"] = path ?? DebianPath,
            ["PYTHONIOENCODING"] = "ascii:replace",
            ["POETRY_VIRTUALENVS_PATH"] = Path.Combine(_project, ".virtualenvs"),
            ["POETRY_CACHE_DIR"] = Path.Combine(_project, ".cache")
        };
        FoundationContainer.StartScanWithUser(_container, _project, scanArguments);
    }

    /// <summary>
    /// Each resolution gets a new metadata scope, which is not returned.
    /// </summary>
    private async Task<DependencyResolutionResult> Resolve(string file)
    {
        var configuration = await Analyzer<PoetryResolveOptionsAnalyzer>()
            .GenerateResolveOptions(new[] { file }, _project, CurrentScanArguments);
        var options = configuration.FileResolveConfigurations[file];
        return await ResolverFor(options)
            .ResolveDependencies(_project, file, options, new ScanMetadataCollectionScope());
    }
}
