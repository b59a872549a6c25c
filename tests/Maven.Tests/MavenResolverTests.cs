/*
 * Runs the Maven dependency resolver on copies of sample projects and checks what it returns or
 * throws. Each test copies a sample into the base class's project folder and starts a scan with
 * its ScanArguments. Resolve then asks the options analyzer for the pom.xml options and calls the
 * resolver that those options select. The cases cover a successful mvn dependency:tree run in both
 * result shapes, proxy settings injected into settings.xml for one run, failures with and without
 * partial results, a missing fallback tool or mvn, and the text tree parser on its own. One test
 * renames a file in the shared output folder, which is one more reason the assembly turns
 * parallelization off.
 */
using Autofac;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.Maven;
using Peldera.SourceResolver.Maven.Models;
using Proxy = Peldera.SourceResolver.Infrastructure.HttpRequests.Proxy;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using SourceResolverFoundation.Tests;
using Xunit;

namespace Maven.Tests;

/// <summary>
/// Resolves copies of the sample projects through the resolver that MavenRegistrarModule registers,
/// with the real mvn resolving offline from Debian's Maven repository (the samples' settings.xml)
/// and the maven-resolver stand-in (stubs/maven-resolver) as the fallback.
/// </summary>
public sealed class MavenResolverTests : ResolverTestBase<MavenRegistrarModule>
{
    public MavenResolverTests()
        : base(null)
    {
    }

    [Fact]
    public async Task ResolvesThePomThroughMvnDependencyTree()
    {
        var project = StartScan("Project", new ScanArguments());

        var result = await Resolve(project);

        Assert.Equal(DependencyResolverStatus.Success, result.DependencyResolverStatus);
        // A clean mvn run reports MavenCommandLine as the module type; the fallback test expects
        // Maven instead.
        Assert.Equal(ResolvingModuleType.MavenCommandLine, result.ResolvingModuleType);
        // ToDictionary throws on a repeated name, so each artifact has to appear exactly once.
        var dependencies = result.Dependencies.ToDictionary(d => d.Id.Name);
        Assert.Equal(new[] { "org.apache.commons:commons-text", "org.apache.commons:commons-lang3", "commons-io:commons-io" },
            dependencies.Keys);
        Assert.Equal("debian", dependencies["org.apache.commons:commons-lang3"].Id.Version);
        Assert.Equal("2.11.0", dependencies["commons-io:commons-io"].Id.Version);
        // Read in key order: commons-lang3 is the only entry that is not direct, since it is
        // reached through commons-text as the Children check shows, and commons-io is the only
        // development entry.
        Assert.Equal(new[] { true, false, true }, dependencies.Values.Select(d => d.IsDirect));
        Assert.Equal(new[] { false, false, true }, dependencies.Values.Select(d => d.IsDevelopment));
        Assert.Equal(dependencies["org.apache.commons:commons-lang3"].Id,
            dependencies["org.apache.commons:commons-text"].Children.Single());
        Assert.Equal("org.apache.commons", dependencies["org.apache.commons:commons-text"].AdditionalData.GroupId);
        // No dependency_tree.txt is expected to remain in the project once the run is over.
        Assert.False(File.Exists(Path.Combine(project, "dependency_tree.txt")));
    }

    [Fact]
    public async Task TheNewTreeHoldsTheSameDependencyPaths()
    {
        var project = StartScan("Project", new ScanArguments { ShouldUseNewTreeStructure = true });

        var result = (DependencyResolutionResultV2)await Resolve(project, newTree: true);

        // Maps a node id back to its name; Single throws if the id matches no node or more than
        // one.
        string Name(Guid id) => result.Dependencies.Single(d => d.Id.NodeId == id).Id.Name;
        Assert.Equal(DependencyResolverStatus.Success, result.DependencyResolverStatus);
        // Only the two direct dependencies are roots of DependenciesPath. They are sorted by name
        // so that the dictionary's order does not matter.
        Assert.Equal(new[] { "commons-io:commons-io", "org.apache.commons:commons-text" },
            result.DependenciesPath.Keys.Select(Name).OrderBy(n => n));
        var text = result.DependenciesPath.Single(p => Name(p.Key) == "org.apache.commons:commons-text").Value;
        // commons-lang3 hangs under commons-text here, as it does in the flat result.
        Assert.Equal(new[] { "org.apache.commons:commons-lang3" }, text.Children.Keys.Select(Name));
    }

    [Fact]
    public async Task ProxiesGoIntoTheSettingsForTheRunAndTheFileIsRestored()
    {
        var scanArguments = new ScanArguments
        {
            Proxies = new Dictionary<ProxyType, Proxy> { [ProxyType.Https] = new() { Host = "127.0.0.1", Port = "3128" } }
        };
        var project = StartScan("Project", scanArguments);
        var settings = Path.Combine(project, ".belvelio/sca/configurations/maven/settings.xml");
        // Adds two servers and two mirrors so the test can check that the run's copy of the
        // settings keeps every one of them beside the injected proxy.
        File.WriteAllText(settings, File.ReadAllText(settings).Replace("</settings>",
            "<servers><server><id>a</id></server><server><id>b</id></server></servers>" +
            "<mirrors><mirror><id>m1</id><mirrorOf>x</mirrorOf><url>http://127.0.0.1:1/x</url></mirror>" +
            "<mirror><id>m2</id><mirrorOf>y</mirrorOf><url>http://127.0.0.1:1/y</url></mirror></mirrors></settings>"));
        // Snapshot taken after the edit and compared at the end, to show that the resolver puts
        // the file back once the run is over.
        var originalSettings = File.ReadAllText(settings);
        // Copies the settings file as mvn sees it.
        scanArguments.AdditionalScanArguments[DependencyType.BuildTime] = $"&& cp {settings} settings-in-run.xml";

        // The build-time argument is chained onto the command with &&, so the shell copies
        // settings.xml while the run's version of it is in place.
        var result = await Resolve(project);

        Assert.Equal(DependencyResolverStatus.Success, result.DependencyResolverStatus);
        Assert.Equal(3, result.Dependencies.Count);
        var settingsInRun = (Settings)new System.Xml.Serialization.XmlSerializer(typeof(Settings))
            .Deserialize(File.OpenRead(Path.Combine(project, "settings-in-run.xml")));
        // The run's copy points the local repository at /usr/share/maven-repo and holds exactly
        // one active https proxy, built from the ScanArguments entry.
        Assert.Equal("/usr/share/maven-repo", settingsInRun!.LocalRepository);
        var proxy = settingsInRun.Proxies.Proxy.Single();
        Assert.Equal(("https", "127.0.0.1", "3128", "true"), (proxy.Protocol, proxy.Host, proxy.Port, proxy.Active));
        // Every server and mirror of the file reaches the run.
        Assert.Equal(new[] { "a", "b", "m1", "m2" }, settingsInRun.Servers.Server.Select(s => s.Id).Concat(settingsInRun.Mirrors.Mirror.Select(m => m.Id)));
        Assert.Equal(originalSettings, File.ReadAllText(settings));
    }

    [Fact]
    public async Task WhenMvnFailsTheFallbackResolvesTheDeclaredDependencies()
    {
        var project = StartScan("Unresolvable", new ScanArguments { ShouldResolvePartialResults = true });

        // Partial results are switched on, so the fallback takes over after mvn fails on this
        // sample.
        var result = await Resolve(project);

        // junit has no version: the fallback skips it, so the result is partial.
        Assert.Equal(DependencyResolverStatus.BuildError, result.DependencyResolverStatus);
        // Module type Maven rather than MavenCommandLine marks the result as coming from the
        // fallback. Both remaining dependencies are direct because only the declared ones are
        // read.
        Assert.Equal(ResolvingModuleType.Maven, result.ResolvingModuleType);
        Assert.Equal(new[] { ("org.acme:acme-client", "2.1", false), ("org.apache.commons:commons-text", "debian", true) },
            result.Dependencies.Select(d => (d.Id.Name, d.Id.Version, d.IsDevelopment)));
        Assert.All(result.Dependencies, d => Assert.True(d.IsDirect));
    }

    [Fact]
    public async Task WithoutTheFallbackToolThePartialResolutionSaysSo()
    {
        var project = StartScan("Unresolvable", new ScanArguments { ShouldResolvePartialResults = true });
        // The fallback tool lies next to the test binaries; renaming it makes it unavailable for
        // this run only.
        var tool = Path.Combine(AppContext.BaseDirectory, "maven-resolver");
        File.Move(tool, tool + ".away");
        try
        {
            var result = await Resolve(project);

            // With mvn failing and no fallback, the result carries MavenApiNotInstalled and no
            // dependencies instead of throwing, even with partial results on.
            Assert.Equal(DependencyResolverStatus.MavenApiNotInstalled, result.DependencyResolverStatus);
            Assert.Empty(result.Dependencies);
        }
        finally
        {
            // Renamed back in finally, so later tests that need the fallback still find it even
            // when an assertion here fails.
            File.Move(tool + ".away", tool);
        }
    }

    [Fact]
    public async Task WithoutPartialResultsAFailedMvnRunIsThrown()
    {
        var project = StartScan("Unresolvable", new ScanArguments { ShouldResolvePartialResults = false });

        // Without partial results, the failed run surfaces as InstallDependenciesFailureException,
        // which carries the mvn output and the command line. The command starts with mvn
        // dependency:tree -s, so the settings file is passed explicitly.
        var exception = await Assert.ThrowsAsync<InstallDependenciesFailureException>(() => Resolve(project));

        Assert.Contains("'dependencies.dependency.version' for junit:junit:jar is missing", exception.Output);
        Assert.StartsWith("mvn dependency:tree -s ", exception.Command);
    }

    [Fact]
    public async Task AnUnreachableRepositoryIsReportedAsPrivate()
    {
        var project = StartScan("PrivateRepository", new ScanArguments { ShouldResolvePartialResults = false });

        // A repository that cannot be reached is reported through
        // PrivateArtifactoryInaccessibleException, whose message names the repository id and its
        // URL.
        var exception = await Assert.ThrowsAsync<PrivateArtifactoryInaccessibleException>(() => Resolve(project));

        Assert.Contains("Repository 'private-repo' not found at http://127.0.0.1:1/maven", exception.Message);
    }

    [Fact]
    public async Task WithoutMvnTheRunnerToolIsNotFound()
    {
        // A PATH that holds bash and no mvn.
        var path = Directory.CreateDirectory(Path.Combine(_root, "bin")).FullName;
        // Only bash is linked into the new folder, and the scan's PATH is that folder alone, so
        // mvn cannot be found and the result is RunnerToolNotFound with no dependencies.
        File.CreateSymbolicLink(Path.Combine(path, "bash"), "/bin/bash");
        var project = StartScan("Project", new ScanArguments
        {
            EnvironmentVariables = new Dictionary<string, string> { ["PATH"] = path }
        });

        var result = await Resolve(project);

        Assert.Equal(DependencyResolverStatus.RunnerToolNotFound, result.DependencyResolverStatus);
        Assert.Empty(result.Dependencies);
    }

    [Fact]
    public void TheTreeParserReadsDepthAndRefusesOtherLines()
    {
        // The root line names the project and gives no row, so three rows come back. Hierarchy is
        // the column where the coordinates start: 3 after a two-character branch and a space, and
        // 6 under the extra pipe column.
        var rows = MavenTextTreeRow.Parse(
            "com.example:sample:jar:1.0\n+- g:a:jar:1.0:compile\n|  \\- g:b:jar:2.0:test\n\\- g:c:jar:3.0:runtime\n");

        Assert.Equal(new[] { 3, 6, 3 }, rows.Select(r => r.Hierarchy));
        // g:b:jar:2.0:test gives the name g:b (group and artifact), the version 2.0 and
        // development true from the test scope.
        Assert.Equal(("g:b", "2.0", true), (rows.ElementAt(1).ToResolvedDependency(false).Id.Name,
            rows.ElementAt(1).ToResolvedDependency(false).Id.Version, rows.ElementAt(1).ToResolvedDependency(false).IsDevelopment));
        // A line with a log prefix such as [INFO] is not tree text, and Parse throws a plain
        // Exception for it.
        Assert.Throws<Exception>(() => MavenTextTreeRow.Parse("project\n[INFO] g:a:jar:1.0:compile"));
        // A classifier stands between the type and the version.
        var classified = MavenTextTreeRow.Parse("com.example:sample:jar:1.0\n\\- g:d:jar:no_aop:4.0:test\n").Single().ToResolvedDependency(false);
        // g:d:jar:no_aop:4.0:test gives g:d, 4.0 and development true; the classifier appears in
        // neither the name nor the version.
        Assert.Equal(("g:d", "4.0", true), (classified.Id.Name, classified.Id.Version, classified.IsDevelopment));
    }

    private string StartScan(string sample, ScanArguments scanArguments)
    {
        // Every sample is copied into the same _project folder, so each test works on one sample
        // at a time.
        TestFolders.Copy(Path.Combine(AppContext.BaseDirectory, "Samples", sample), _project);
        FoundationContainer.StartScanWithUser(_container, _project, scanArguments);
        // The project folder is returned so that a test can edit files there before it calls
        // Resolve.
        return _project;
    }

    /// <summary>
    /// Options from the part's analyzer (with the settings.xml of the project's configuration folder),
    /// then the resolver registered under the name the options carry.
    /// </summary>
    private async Task<DependencyResolutionResult> Resolve(string project, bool newTree = false)
    {
        var configuration = await _scope.Resolve<IResolveOptionsAnalyzer>().GenerateResolveOptions(new[] { "pom.xml" }, project, CurrentScanArguments);
        var options = configuration.FileResolveConfigurations["pom.xml"];
        var resolver = ResolverFor(options);
        var scanScope = new ScanMetadataCollectionScope();
        // The two resolver entry points take the project, file name, options and scan scope in
        // different orders. The new-tree call is the one whose result the V2 test casts to
        // DependencyResolutionResultV2.
        return newTree
            ? await resolver.ResolveDependenciesNewTree(scanScope, options, project, "pom.xml")
            : await resolver.ResolveDependencies(project, "pom.xml", options, scanScope);
    }
}
