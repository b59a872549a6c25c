/*
 * Runs the Ivy resolver end to end. Each test copies a sample project into the base class's
 * project folder and starts a scan; the resolving tests also write a small Ivy repository under
 * the test root. Resolve asks the registered IResolveOptionsAnalyzer for options, takes the
 * manifest's entry and calls the resolver those options select, in the flat or the new-tree form.
 * The tests cover the resolved graph, eviction, test scope, failure reporting, build-file
 * filtering, the missing-Ivy prerequisite and how ivy.xml files are paired with build files.
 */
using Autofac;
using Peldera.SourceResolver.Infrastructure.PermissionsManagement;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.Ivy;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using SourceResolverFoundation.Tests;
using Xunit;

namespace Ivy.Tests;

/// <summary>
/// Resolves a copy of the sample project through the resolver that IvyRegistrarModule registers,
/// with Debian's Ant and Ivy, from a file-system Ivy repository written beside the project:
/// <code>
/// core 1.0    -> util 1.0, log 1.2
/// testkit 3.1 -> util 1.0
/// util 1.0, util 2.0, log 1.2
/// </code>
/// The project asks for core 1.0, util 2.0 (compile) and testkit 3.1 (test), so util 1.0 is
/// evicted by util 2.0.
/// </summary>
public sealed class IvyResolverTests : ResolverTestBase<IvyRegistrarModule>
{
    /// <summary>
    /// The host's permissions manager (033's) restricts the reports folder to the scan's user.
    /// </summary>
    public IvyResolverTests()
        : base(null, builder => builder.RegisterType<EmptyPermissionsManager>().As<IPermissionsManager>())
    {
    }

    [Fact]
    public async Task ResolvesTheIvyFileThroughAntReports()
    {
        var project = StartScan("Project", new ScanArguments());
        PublishRepository();
        // The build file is read before resolving so the test can show it is unchanged afterwards.
        var buildFile = File.ReadAllText(Path.Combine(project, "build.xml"));

        var result = await Resolve(project, "ivy.xml");

        Assert.Equal(DependencyResolverStatus.Success, result.DependencyResolverStatus);
        Assert.Equal(ResolvingModuleType.Ivy, result.ResolvingModuleType);
        // ToDictionary throws on a repeated name, so util must appear only once, at 2.0.
        var dependencies = result.Dependencies.ToDictionary(d => d.Id.Name);
        Assert.Equal(new[] { ("org.acme:core", "1.0"), ("org.acme:log", "1.2"), ("org.acme:testkit", "3.1"), ("org.acme:util", "2.0") },
            dependencies.Values.Select(d => (d.Id.Name, d.Id.Version)).OrderBy(d => d.Name));
        Assert.Equal(new[] { "org.acme:core", "org.acme:testkit", "org.acme:util" },
            dependencies.Values.Where(d => d.IsDirect).Select(d => d.Id.Name).OrderBy(n => n));
        // Only testkit is in the test configuration, so it alone is a development dependency.
        Assert.Equal(new[] { "org.acme:testkit" }, dependencies.Values.Where(d => d.IsDevelopment).Select(d => d.Id.Name));
        string[] Children(string name) => dependencies[name].Children.Select(c => c.Name).OrderBy(n => n).ToArray();
        Assert.Equal(new[] { "org.acme:log", "org.acme:util" }, Children("org.acme:core"));
        // testkit asked for the evicted util 1.0, and gets util 2.0.
        Assert.Equal(new[] { "org.acme:util" }, Children("org.acme:testkit"));
        // The Ant run must leave build.xml exactly as it was.
        Assert.Equal(buildFile, File.ReadAllText(Path.Combine(project, "build.xml")));
    }

    [Fact]
    public async Task TheNewTreeHoldsTheDependencyPaths()
    {
        var project = StartScan("Project", new ScanArguments { ShouldUseNewTreeStructure = true });
        PublishRepository();

        var result = (DependencyResolutionResultV2)await Resolve(project, "ivy.xml", newTree: true);

        // Maps a node id to its name; Single requires each node id to appear only once.
        string Name(Guid id) => result.Dependencies.Single(d => d.Id.NodeId == id).Id.Name;
        Assert.Equal(DependencyResolverStatus.Success, result.DependencyResolverStatus);
        // The top of the path tree holds only the three direct dependencies; log is reached
        // through core.
        Assert.Equal(new[] { "org.acme:core", "org.acme:testkit", "org.acme:util" },
            result.DependenciesPath.Keys.Select(Name).OrderBy(n => n));
        var core = result.DependenciesPath.Single(p => Name(p.Key) == "org.acme:core").Value;
        Assert.Equal(new[] { "org.acme:log", "org.acme:util" }, core.Children.Keys.Select(Name).OrderBy(n => n));
    }

    [Fact]
    public async Task AFailedAntRunIsReportedAndTheBuildFileRestored()
    {
        var project = StartScan("Project", new ScanArguments());
        // Without testkit 3.1 in the repository Ant cannot produce the reports, so the resolution
        // fails.
        PublishRepository(withTestkit: false);
        var buildFile = File.ReadAllText(Path.Combine(project, "build.xml"));

        var result = await Resolve(project, "ivy.xml");

        // The failure is returned as a result with no dependencies rather than thrown, and the
        // build file is still restored.
        Assert.Equal(DependencyResolverStatus.ManifestFileFormatIsUnsupported, result.DependencyResolverStatus);
        Assert.StartsWith("IvyDependencyResolver failed - Ant failed to generate the Ivy reports", result.Message);
        Assert.Empty(result.Dependencies);
        Assert.Equal(buildFile, File.ReadAllText(Path.Combine(project, "build.xml")));
    }

    [Fact]
    public async Task ABuildFileGivenAsTheManifestIsFilteredOut()
    {
        var project = StartScan("Project", new ScanArguments());

        // The resolver is fetched by name directly because, as the pairing test shows, build files
        // do not become keys of the analyzer's configurations.
        var result = await _scope.ResolveNamed<IDependencyResolver>("IvyDependencyResolver").ResolveDependencies(project,
            "build.xml", new IvyResolveOptions("build.xml", string.Empty), new ScanMetadataCollectionScope());

        Assert.Equal(DependencyResolverStatus.ManifestFileFilteredOut, result.DependencyResolverStatus);
        Assert.Equal("build.xml", result.PackageManagerFile);
    }

    [Fact]
    public async Task WithoutIvyInAntTheResolutionIsRefused()
    {
        // A PATH that holds bash and no ant.
        var path = Directory.CreateDirectory(Path.Combine(_root, "bin")).FullName;
        // Only a bash link is on this PATH, so the lookup of Ant and Ivy fails.
        File.CreateSymbolicLink(Path.Combine(path, "bash"), "/bin/bash");
        var project = StartScan("Project", new ScanArguments
        {
            EnvironmentVariables = new Dictionary<string, string> { ["PATH"] = path }
        });

        // Unlike a failed Ant run, a missing Ivy is thrown as a PrerequisiteException instead of
        // being returned as a status.
        var exception = await Assert.ThrowsAsync<PrerequisiteException>(() => Resolve(project, "ivy.xml"));

        Assert.Equal(DependencyResolverStatus.IvyNotInstalled, exception.Status);
    }

    [Fact]
    public async Task EachIvyFileIsPairedWithTheBuildFileThatResolvesIt()
    {
        var project = StartScan("Modules", new ScanArguments());
        var files = new[]
        {
            "app/build.xml", "build/build.xml", "build.xml", "app/ivy.xml", "lib/ivy.xml", "web/ivy.xml", "orphan/ivy.xml"
        };

        var configuration = await _scope.Resolve<IResolveOptionsAnalyzer>().GenerateResolveOptions(files, project, CurrentScanArguments);

        // Each ivy.xml is paired with a build file, and its report folder is the ivy.xml's own
        // folder; lib/ivy.xml, for example, pairs with build/build.xml. orphan/ivy.xml gets no
        // entry, and build files never become keys.
        Assert.Equal(new[]
            {
                ("app/ivy.xml", "app/build.xml", "app"),
                ("lib/ivy.xml", "build/build.xml", "lib"),
                ("web/ivy.xml", "build.xml", "web")
            },
            configuration.FileResolveConfigurations.Select(c =>
                (c.Key, ((IvyResolveOptions)c.Value).BuildFileRelativePath, ((IvyResolveOptions)c.Value).ReportFilesDir)));
    }

    private string StartScan(string sample, ScanArguments scanArguments)
    {
        // Every sample is copied into the same project folder, and that folder is what StartScan
        // returns.
        TestFolders.Copy(Path.Combine(AppContext.BaseDirectory, "Samples", sample), _project);
        FoundationContainer.StartScanWithUser(_container, _project, scanArguments);
        return _project;
    }

    /// <summary>
    /// Writes the modules of the class summary into the repository that the sample's ivysettings.xml
    /// names, each with an ivy.xml and an (empty) jar.
    /// </summary>
    private void PublishRepository(bool withTestkit = true)
    {
        Publish("core", "1.0", ("util", "1.0"), ("log", "1.2"));
        Publish("util", "1.0");
        Publish("util", "2.0");
        Publish("log", "1.2");
        // Setting withTestkit to false leaves testkit out, which makes the Ant run fail.
        if (withTestkit)
        {
            Publish("testkit", "3.1", ("util", "1.0"));
        }
    }

    private void Publish(string module, string revision, params (string Module, string Revision)[] dependencies)
    {
        // Lays modules out as repository/org.acme/module/revision, the layout that the sample's
        // settings resolve from.
        var folder = Directory.CreateDirectory(Path.Combine(_root, "repository", "org.acme", module, revision)).FullName;
        // For example, Publish("core", "1.0", ("util", "1.0"), ("log", "1.2")) writes two
        // dependency elements, one for util rev 1.0 and one for log rev 1.2.
        var dependencyElements = string.Concat(dependencies.Select(d => $"<dependency org=\"org.acme\" name=\"{d.Module}\" rev=\"{d.Revision}\"/>"));
        File.WriteAllText(Path.Combine(folder, "ivy.xml"),
            $"<ivy-module version=\"2.0\"><info organisation=\"org.acme\" module=\"{module}\" revision=\"{revision}\"/>" +
            $"<dependencies>{dependencyElements}</dependencies></ivy-module>");
        // Each module also gets an empty jar named after it.
        File.WriteAllBytes(Path.Combine(folder, module + ".jar"), Array.Empty<byte>());
    }

    /// <summary>
    /// Options from the part's analyzer, then the resolver registered under the name the options carry.
    /// </summary>
    private async Task<DependencyResolutionResult> Resolve(string project, string manifest, bool newTree = false)
    {
        // build.xml is listed with the manifest so the analyzer has a build file to pair it with.
        var configuration = await _scope.Resolve<IResolveOptionsAnalyzer>()
            .GenerateResolveOptions(new[] { "build.xml", manifest }, project, CurrentScanArguments);
        var options = configuration.FileResolveConfigurations[manifest];
        var resolver = ResolverFor(options);
        var scanScope = new ScanMetadataCollectionScope();
        // The new-tree call takes its arguments in a different order from the flat call.
        return newTree
            ? await resolver.ResolveDependenciesNewTree(scanScope, options, project, manifest)
            : await resolver.ResolveDependencies(project, manifest, options, scanScope);
    }
}
