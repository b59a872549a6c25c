/*
 * Resolves the sample sbt project through the scan container with the sbt from stubs/ first on
 * PATH, in both the flat V1 result and the V2 path tree, and tests the fallback that writes
 * placeholder Ivy modules for modules no repository has. StartScan builds the scan user's context,
 * puts PATH and HOME into the scan's environment and starts the scan; a test can call it again to
 * restart with other arguments. ResolverAndOptions runs the sbt analyzer over every file of the
 * project to get options for build.sbt and a resolver for them, and Resolve uses both for the V1
 * result. Some tests edit build.sbt before resolving.
 */
using System.IO.Compression;
using Autofac;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.Sbt;
using Peldera.SourceResolver.Sbt.Models;
using Peldera.SourceResolver.Sbt.Services;
using SourceResolverFoundation.Tests;
using Xunit;

namespace Sbt.Tests;

/// <summary>
/// Samples/Sbt: build.sbt asks for cats-core 2.8.0 (evicted by the 2.9.0 that circe-core needs),
/// circe-core, config, and scalatest for tests, from the Maven repository beside it. Each test
/// copies the sample and resolves it through the container with stubs/sbt on the scan's PATH and
/// the scan user's home (where the fallback writes its Ivy modules) as HOME.
/// </summary>
public sealed class SbtResolverTests : ResolverTestBase<SbtRegistrarModule>
{
    /// <summary>
    /// Built once for the class; the test that needs sbt to be missing passes /nonexistent instead.
    /// </summary>
    private static readonly string StubPath = Path.Combine(RepositoryRoot, "stubs", "sbt") + ":" + Environment.GetEnvironmentVariable("PATH");

    /// <summary>
    /// Set by StartScan; the fallback writes its modules under .ivy2/local in this folder.
    /// </summary>
    private string _userHome;

    public SbtResolverTests()
        : base(Path.Combine(RepositoryRoot, "tests", "Sbt.Tests", "Samples", "Sbt"))
    {
        // Every test starts from default scan arguments and calls StartScan again when it needs
        // others.
        StartScan(new ScanArguments());
    }

    [Fact]
    public async Task ResolvesTheGraphWithTestOnlyModulesAsDevelopmentAndEvictedVersionsLeftOut()
    {
        var result = await Resolve();

        Assert.Equal(DependencyResolverStatus.SUCCESS, result.DependencyResolverStatus);
        Assert.Equal(ResolvingModuleType.package_1_0_0, result.ResolvingModuleType);
        Assert.Equal("build.sbt", result.PackageManagerFile);
        // A lookup, because a module appears once for each place it holds in the graph.
        var byName = result.Dependencies.ToLookup(d => d.Id.Name);
        Assert.Equal(new[]
        {
            "com.typesafe:config", "io.circe:circe-core_2.13", "io.circe:circe-numbers_2.13", "org.scalactic:scalactic_2.13",
            "org.scalatest:scalatest_2.13", "org.typelevel:cats-core_2.13", "org.typelevel:cats-kernel_2.13"
        }, byName.Select(g => g.Key).OrderBy(n => n, StringComparer.Ordinal));
        // Only the winning 2.9.0 appears; the evicted 2.8.0 is nowhere in the result.
        Assert.Equal(new[] { "2.9.0" }, byName["org.typelevel:cats-core_2.13"].Select(d => d.Id.Version).Distinct());
        // cats-core stands where the evicted 2.8.0 was asked for, and under circe-core.
        Assert.Equal(new[] { false, true }, byName["org.typelevel:cats-core_2.13"].Select(d => d.IsDirect).OrderBy(d => d));
        Assert.Equal(new[] { "com.typesafe:config", "io.circe:circe-core_2.13", "org.scalatest:scalatest_2.13", "org.typelevel:cats-core_2.13" },
            result.Dependencies.Where(d => d.IsDirect).Select(d => d.Id.Name).OrderBy(n => n, StringComparer.Ordinal));
        Assert.Equal(new[] { "io.circe:circe-numbers_2.13", "org.typelevel:cats-core_2.13" },
            byName["io.circe:circe-core_2.13"].Single().Children.Select(c => c.Name));
        // scalactic counts as development although it is not direct, so the test scope carries
        // down from scalatest.
        Assert.Equal(new[] { "org.scalactic:scalactic_2.13", "org.scalatest:scalatest_2.13" },
            result.Dependencies.Where(d => d.IsDevelopment).Select(d => d.Id.Name).OrderBy(n => n, StringComparer.Ordinal));
        // The plugin line, .sbtopts and the graphs were only there for the run.
        Assert.False(File.Exists(Path.Combine(_project, "project", "plugins.sbt")));
        Assert.False(File.Exists(Path.Combine(_project, ".sbtopts")));
        // Only files directly in target are checked; subfolders may remain.
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(_project, "target")));
    }

    [Fact]
    public async Task TheNewTreeHoldsTheSamePaths()
    {
        var (resolver, options) = await ResolverAndOptions();

        // The V2 result keys DependenciesPath by node id, so Name maps an id back to its
        // dependency's name.
        var result = (DependencyResolutionResultV2)await resolver.ResolveDependenciesNewTree(new ScanMetadataCollectionScope(), options, _project, "build.sbt");

        Assert.Equal(DependencyResolverStatus.SUCCESS, result.DependencyResolverStatus);
        string Name(Guid id) => result.Dependencies.First(d => d.Id.NodeId == id).Id.Name;
        var circe = result.DependenciesPath.Single(p => Name(p.Key) == "io.circe:circe-core_2.13").Value;
        Assert.Equal(new[] { "io.circe:circe-numbers_2.13", "org.typelevel:cats-core_2.13" }, circe.Children.Keys.Select(Name).OrderBy(n => n));
        // cats-kernel sits under cats-core, which sits under circe-core.
        Assert.Equal(new[] { "org.typelevel:cats-kernel_2.13" },
            circe.Children.Single(c => Name(c.Key) == "org.typelevel:cats-core_2.13").Value.Children.Keys.Select(Name));
    }

    [Fact]
    public async Task AModuleFoundNowhereIsRetriedWithAStubIvyModuleThatIsRemovedAfterwards()
    {
        // Inserts a module that no repository in the sample holds.
        AddLibraryDependency("\"com.example\" %% \"internal-utils\" % \"1.0.0\"");
        // The organisation folder the fallback writes for com.example.
        var stubFolder = Path.Combine(_userHome, ".ivy2", "local", "com.example");

        var result = await Resolve();

        Assert.Equal(DependencyResolverStatus.SUCCESS, result.DependencyResolverStatus);
        var stub = Assert.Single(result.Dependencies, d => d.Id.Name == "com.example:internal-utils_2.13");
        Assert.Equal(("1.0.0", true), (stub.Id.Version, stub.IsDirect));
        Assert.Contains(result.Dependencies, d => d.Id.Name == "io.circe:circe-core_2.13");
        // The placeholder folder is gone after the successful run.
        Assert.False(Directory.Exists(stubFolder));

        // With ShouldResolvePartialResults false, the same edited build fails instead and no
        // dependencies come back.
        StartScan(new ScanArguments { ShouldResolvePartialResults = false });
        var failed = await Resolve();

        Assert.Equal(DependencyResolverStatus.FailedToResolve, failed.DependencyResolverStatus);
        Assert.Equal($"Sbt package manager failed - Failed to compile sbt at {_project}", failed.Message);
        Assert.Empty(failed.Dependencies);
    }

    [Fact]
    public async Task AnUnreachableRepositoryIsReportedAsAnInaccessiblePrivateArtifactory()
    {
        var buildFile = Path.Combine(_project, "build.sbt");
        // A resolver at an unreachable address, which the added module is then looked up in.
        File.AppendAllText(buildFile, "\nresolvers += \"company-repository\" at \"http://localhost:1/maven\"\n");
        AddLibraryDependency("\"com.example\" % \"billing-client\" % \"2.1.0\"");
        StartScan(new ScanArguments { ShouldResolvePartialResults = false });

        var result = await Resolve();

        Assert.Equal(DependencyResolverStatus.PrivateArtifactoryInaccessible, result.DependencyResolverStatus);
        // The message names the full .pom URL: the repository, the organisation as com/example,
        // then module, version and file.
        Assert.Contains("Can't access artifactory: http://localhost:1/maven/com/example/billing-client/2.1.0/billing-client-2.1.0.pom.", result.Message);
    }

    [Fact]
    public async Task WithoutSbtTheProjectIsReportedNotInstalled()
    {
        // PATH points at a folder without sbt, so the sbt executable is not found.
        StartScan(new ScanArguments(), "/nonexistent");
        var (resolver, options) = await ResolverAndOptions();

        var oldTree = await resolver.ResolveDependencies(_project, "build.sbt", options, new ScanMetadataCollectionScope());
        var newTree = await resolver.ResolveDependenciesNewTree(new ScanMetadataCollectionScope(), options, _project, "build.sbt");

        Assert.Equal(DependencyResolverStatus.ERROR_PROJECT_NOT_INSTALLED, oldTree.DependencyResolverStatus);
        Assert.Equal(DependencyResolverStatus.ERROR_PROJECT_NOT_INSTALLED, newTree.DependencyResolverStatus);
        // Only the V1 result's dependencies are checked for being empty.
        Assert.Empty(oldTree.GetDependencies());
    }

    [Fact]
    public void TheFallbackReadsCoursierErrorsAndKeepsStubsInsideTheLocalIvyFolder()
    {
        var fallback = _scope.Resolve<ISbtFallbackService>();

        // The second line's organisation is .., which would lead out of .ivy2/local, so only the
        // first line yields a folder.
        var folders = fallback.GenerateFallbackFiles(
            "[error]   Error downloading com.example.tools:codegen_2.13:0.3.1\n[error]   Error downloading ..:escape:1.0\n").ToList();

        var folder = Assert.Single(folders);
        // The folder returned is the organisation's, not the module's, and removing it removes the
        // module as well.
        Assert.Equal(Path.Combine(_userHome, ".ivy2", "local", "com.example.tools"), folder);
        // Placeholder modules are laid out as organisation/module/revision, with ivys/ivy.xml and
        // jars/<module>.jar.
        var module = Path.Combine(folder, "codegen_2.13", "0.3.1");
        var ivy = File.ReadAllText(Path.Combine(module, "ivys", "ivy.xml"));
        Assert.Contains("organisation=\"com.example.tools\" module=\"codegen_2.13\" revision=\"0.3.1\"", ivy);
        using (var jar = ZipFile.OpenRead(Path.Combine(module, "jars", "codegen_2.13.jar")))
        {
            Assert.Contains(jar.Entries, e => e.FullName == "META-INF/MANIFEST.MF");
        }

        fallback.RemoveFallbackFiles(folders);

        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public void TheFallbackStubIsRemovedWithoutTheModulesAlreadyPublishedUnderItsOrganisation()
    {
        var fallback = _scope.Resolve<ISbtFallbackService>();
        var organisation = Path.Combine(_userHome, ".ivy2", "local", "com.example.published");
        var published = Path.Combine(organisation, "core_2.13", "1.0", "ivys", "ivy.xml");
        Directory.CreateDirectory(Path.GetDirectoryName(published));
        File.WriteAllText(published, "<ivy-module/>");
        try
        {
            // The organisation folder already existed with a published module, so removal must
            // take only the codegen placeholder.
            fallback.RemoveFallbackFiles(fallback.GenerateFallbackFiles("[error]   Error downloading com.example.published:codegen_2.13:0.3.1\n").ToList());

            Assert.True(File.Exists(published));
            Assert.False(Directory.Exists(Path.Combine(organisation, "codegen_2.13")));
        }
        finally
        {
            // Removes the organisation folder that this test created itself.
            Directory.Delete(organisation, true);
        }
    }

    [Fact]
    public void AnEvictedNodeIsLeftOutAndItsWinnerTakesItsPlace()
    {
        const string graph = """
            digraph "dependency-graph" {
                "app:app_2.13:1.0"[label=<app> style=""]
                "app:app_2.13:1.0" -> "a:x:1.0"
                "app:app_2.13:1.0" -> "a:y:1.0"
                "a:x:1.0" -> "a:x:1.1" [label="Evicted By" style="stroke-dasharray: 5, 5"]
                "a:x:1.1" -> "a:z:3.0"
                "a:y:1.0" -> "a:x:1.1"
            }

            """;

        var rows = SbtTextTreeRow.Parse(graph).Dependencies.Select(r => (r.ToResolvedDependency(false).Id, r.Hierarchy)).ToList();

        // The root app is not listed; x 1.0 is replaced by its winner x 1.1 at depth 0 with z
        // under it at 1, then y at 0 with x 1.1 at 1 and z at 2, so the winner's subtree repeats
        // under each parent.
        Assert.Equal(new[] { ("a:x", "1.1", 0), ("a:z", "3.0", 1), ("a:y", "1.0", 0), ("a:x", "1.1", 1), ("a:z", "3.0", 2) },
            rows.Select(r => (r.Id.Name, r.Id.Version, r.Hierarchy)));
    }

    private void AddLibraryDependency(string moduleId)
    {
        var buildFile = Path.Combine(_project, "build.sbt");
        // Inserts the module as the first entry of libraryDependencies; if that text is not found,
        // the build stays unchanged.
        File.WriteAllText(buildFile, File.ReadAllText(buildFile).Replace("libraryDependencies ++= Seq(", "libraryDependencies ++= Seq(\n  " + moduleId + ","));
    }

    private void StartScan(ScanArguments scanArguments, string path = null)
    {
        // The scan user's home comes from a context built on these scan arguments.
        var userContext = new DefaultUserContext(scanArguments, _container.Resolve<IOperatingSystemProvider>());
        _userHome = userContext.GetUserFilePath();
        // Replaces the scan's whole environment map with just PATH and HOME.
        scanArguments.EnvironmentVariables = new Dictionary<string, string> { ["PATH"] = path ?? StubPath, ["HOME"] = _userHome };
        FoundationContainer.StartScan(_container, _project, scanArguments);
        _container.Resolve<IUserContextProvider>().SetUserContext(userContext);
    }

    private async Task<(IDependencyResolver resolver, ResolveOptions options)> ResolverAndOptions()
    {
        // Paths are made relative to the project before the analyzer sees them.
        var files = Directory.EnumerateFiles(_project, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(_project, f));
        var configuration = await Analyzer<SbtResolveOptionsAnalyzer>()
            .GenerateResolveOptions(files, _project, CurrentScanArguments);
        // Exactly one manifest configuration is expected, and it must be build.sbt.
        var (manifest, options) = Assert.Single(configuration.FileResolveConfigurations);
        Assert.Equal("build.sbt", manifest);
        return (ResolverFor(options), options);
    }

    private async Task<DependencyResolutionResultV1> Resolve()
    {
        var (resolver, options) = await ResolverAndOptions();
        return (DependencyResolutionResultV1)await resolver.ResolveDependencies(_project, "build.sbt", options, new ScanMetadataCollectionScope());
    }
}
