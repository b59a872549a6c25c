using Autofac;
using Newtonsoft.Json;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.Nuget;
using Peldera.SourceResolver.Nuget.Models;
using Peldera.SourceResolver.Nuget.Proxy;
using Peldera.SourceResolver.Nuget.Services;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using SourceResolverFoundation.Tests;
using Xunit;

namespace Nuget.Tests;

/// <summary>
/// Samples/Nuget: src/App/App.csproj (net10.0) references Serilog.Sinks.Console 6.1.1, which needs
/// Serilog, and the project src/Lib; with no nuget.config, restore uses the machine's sources. Each
/// test copies the sample and resolves it through the container with the real dotnet, in a packages
/// folder of its own; the NuGet CLI retry runs stubs/nuget.
/// </summary>
public sealed class NugetResolverTests : ResolverTestBase<NugetRegistrarModule>
{
    private const string App = "src/App/App.csproj";
    private static readonly string Samples = Path.Combine(RepositoryRoot, "tests", "Nuget.Tests", "Samples");
    private static readonly string SystemPath = Environment.GetEnvironmentVariable("PATH");

    public NugetResolverTests()
        : base(Path.Combine(Samples, "Nuget"))
    {
    }

    [Fact]
    public async Task ResolvesAProjectThroughDotnetRestore()
    {
        StartScan(new ScanArguments());
        var (resolver, options) = await ResolverAndOptions(App, "src/Lib/Lib.csproj");

        var result = (DependencyResolutionResultV1)await resolver.ResolveDependencies(_project, App, options, new ScanMetadataCollectionScope());

        Assert.Equal(DependencyResolverStatus.Ok, result.DependencyResolverStatus);
        Assert.Equal(ResolvingModuleType.Nuget, result.ResolvingModuleType);
        Assert.Equal(App, result.PackageManagerFile);
        var dependencies = result.Dependencies.ToDictionary(d => d.Id.Name);
        // The project reference (src/Lib) is no package.
        Assert.Equal(new[] { "Serilog", "Serilog.Sinks.Console" }, dependencies.Keys.OrderBy(n => n));
        Assert.Equal("6.1.1", dependencies["Serilog.Sinks.Console"].Id.Version);
        Assert.True(dependencies["Serilog.Sinks.Console"].IsDirect);
        Assert.Equal("4.0.0", dependencies["Serilog"].Id.Version);
        Assert.False(dependencies["Serilog"].IsDirect);
        Assert.Equal(new[] { dependencies["Serilog"].Id }, dependencies["Serilog.Sinks.Console"].Children);
        Assert.Empty(dependencies["Serilog"].Children);
        Assert.DoesNotContain(result.Dependencies, d => d.IsDevelopment);
        // The lock file names net10.0, for which DotNetPlatform has no member.
        Assert.All(result.Dependencies, d => Assert.Equal(new[] { "Unknown" }, d.TargetFrameworks));
    }

    [Fact]
    public async Task TheNewTreeLinksTheTransitivePackageUnderTheDirectOne()
    {
        StartScan(new ScanArguments());
        var (resolver, options) = await ResolverAndOptions(App);

        var result = (DependencyResolutionResultV2)await resolver.ResolveDependenciesNewTree(new ScanMetadataCollectionScope(), options, _project, App);

        Assert.Equal(DependencyResolverStatus.EngineCompleted, result.DependencyResolverStatus);
        var dependencies = result.Dependencies.ToDictionary(d => d.Id.Name);
        Assert.Equal(new[] { "Serilog", "Serilog.Sinks.Console" }, dependencies.Keys.OrderBy(n => n));
        var (root, path) = Assert.Single(result.DependenciesPath);
        Assert.Equal(dependencies["Serilog.Sinks.Console"].Id.NodeId, root);
        Assert.Equal(dependencies["Serilog"].Id.NodeId, Assert.Single(path.Children).Key);
    }

    [Fact]
    public async Task WhenDotnetFailsTheNugetCliRetriesWithTheConfiguration()
    {
        WriteRegistriesConfigurationWithAMissingFeed();
        StartScan(new ScanArguments(), Path.Combine(RepositoryRoot, "stubs", "nuget") + ":" + SystemPath);
        var (resolver, options) = await ResolverAndOptions(App);

        var result = (DependencyResolutionResultV1)await resolver.ResolveDependencies(_project, App, options, new ScanMetadataCollectionScope());

        // The CLI fails on the same missing feed, so the restore runs again with the configuration
        // moved aside and the result is partial.
        Assert.Equal(DependencyResolverStatus.Partial, result.DependencyResolverStatus);
        Assert.Equal(new[] { "Serilog", "Serilog.Sinks.Console" }, result.Dependencies.Select(d => d.Id.Name).OrderBy(n => n));
    }

    [Fact]
    public async Task TheNewTreeKeepsThePartialStatusOfARestoreWithTheConfigurationMovedAside()
    {
        WriteRegistriesConfigurationWithAMissingFeed();
        StartScan(new ScanArguments());
        var (resolver, options) = await ResolverAndOptions(App);

        var result = await resolver.ResolveDependenciesNewTree(new ScanMetadataCollectionScope(), options, _project, App);

        Assert.Equal(DependencyResolverStatus.Partial, result.DependencyResolverStatus);
    }

    [Fact]
    public void ALockFileWithCentrallyPinnedPackagesIsRead()
    {
        var lockFile = JsonConvert.DeserializeObject<ProjectLockFile>(
            """{ "version": 1, "dependencies": { "net10.0": { "Serilog": { "type": "CentralTransitive", "resolved": "4.0.0" } } } }""");

        Assert.Equal(NugetDependencyType.CentralTransitive, lockFile.TargetFrameWorks["net10.0"]["Serilog"].Type);
    }

    [Fact]
    public async Task WithoutTheNugetCliTheRestoreRunsAgainWithTheConfigurationMovedAside()
    {
        var configuration = WriteRegistriesConfigurationWithAMissingFeed();
        StartScan(new ScanArguments());
        var (resolver, options) = await ResolverAndOptions(App);
        Assert.Equal(configuration, ((NugetResolveOptions)options).NugetConfigFullPath.Value);

        var result = (DependencyResolutionResultV1)await resolver.ResolveDependencies(_project, App, options, new ScanMetadataCollectionScope());

        Assert.Equal(DependencyResolverStatus.Partial, result.DependencyResolverStatus);
        Assert.Equal(new[] { "Serilog", "Serilog.Sinks.Console" }, result.Dependencies.Select(d => d.Id.Name).OrderBy(n => n));
        Assert.True(File.Exists(configuration));
    }

    [Fact]
    public async Task AFailedRestoreWithoutPartialResultsIsAnInstallFailure()
    {
        WriteRegistriesConfigurationWithAMissingFeed();
        StartScan(new ScanArguments { ShouldResolvePartialResults = false });
        var (resolver, options) = await ResolverAndOptions(App);

        var result = (DependencyResolutionResultV1)await resolver.ResolveDependencies(_project, App, options, new ScanMetadataCollectionScope());

        Assert.Equal(DependencyResolverStatus.FailedToResolve, result.DependencyResolverStatus);
        Assert.Equal("Nuget package manager failed - Failed to create package lock file", result.Message);
        Assert.Empty(result.Dependencies);
    }

    [Fact]
    public async Task WithNoRestoreToolTheResultStaysInProgressAndEmpty()
    {
        StartScan(new ScanArguments(), "/nonexistent");
        var (resolver, options) = await ResolverAndOptions(App);

        var result = await resolver.ResolveDependencies(_project, App, options, new ScanMetadataCollectionScope());

        Assert.Equal(DependencyResolverStatus.EngineInProgress, result.DependencyResolverStatus);
        Assert.Empty(result.Dependencies);
    }

    /// <summary>
    /// Samples/LockFiles/packages.lock.json is what dotnet restore wrote for a project on net10.0 and
    /// netstandard2.0 that references Serilog.Sinks.Console.
    /// </summary>
    [Fact]
    public async Task PackagesOfSeveralFrameworksAreMergedIntoOneEntryEach()
    {
        StartScan(new ScanArguments());
        var lockFile = JsonConvert.DeserializeObject<ProjectLockFile>(File.ReadAllText(Path.Combine(Samples, "LockFiles", "packages.lock.json")));
        await using var scope = _scope.BeginLifetimeScope(builder => builder.RegisterInstance(new LockFileService(lockFile)).As<INugetService>());
        var resolver = scope.ResolveNamed<IDependencyResolver>("NugetDependencyResolver");

        var result = (DependencyResolutionResultV1)await resolver.ResolveDependencies(_project, App, null, new ScanMetadataCollectionScope());

        var dependencies = result.Dependencies.ToDictionary(d => d.Id.Name);
        Assert.Equal(11, dependencies.Count);
        Assert.Equal(new[] { "NetStandard20", "Unknown" }, dependencies["Serilog"].TargetFrameworks.OrderBy(f => f));
        Assert.Equal(new[] { "NetStandard20" }, dependencies["NETStandard.Library"].TargetFrameworks);
        Assert.Equal(new[] { "NETStandard.Library", "Serilog.Sinks.Console" }, dependencies.Values.Where(d => d.IsDirect).Select(d => d.Id.Name).OrderBy(n => n));
        // Serilog has children on netstandard2.0 only; they are joined to its one entry.
        Assert.Equal(new[] { "System.Diagnostics.DiagnosticSource", "System.Threading.Channels" }, dependencies["Serilog"].Children.Select(c => c.Name).OrderBy(n => n));
        // A child is linked at the version restore resolved, not the one its parent asked for.
        Assert.Contains(dependencies["System.Runtime.CompilerServices.Unsafe"].Id, dependencies["System.Memory"].Children);
        Assert.Equal("6.0.0", dependencies["System.Runtime.CompilerServices.Unsafe"].Id.Version);
        var ids = result.Dependencies.Select(d => d.Id).ToHashSet();
        Assert.All(result.Dependencies.SelectMany(d => d.Children), child => Assert.Contains(child, ids));
    }

    [Fact]
    public async Task EachProjectTakesTheNearestConfigurationAndElseTheRegistriesOne()
    {
        StartScan(new ScanArguments());
        var analyzer = Analyzer<NugetResolveOptionsAnalyzer>();
        var scanArguments = CurrentScanArguments;

        var scanned = await analyzer.GenerateResolveOptions(
            new[] { "nuget.config", "src/NuGet.Config", App, "other/Other.csproj", "src/readme.md" }, _project, scanArguments);

        Assert.Equal(new[] { "other/Other.csproj", App }, scanned.FileResolveConfigurations.Keys.OrderBy(k => k));
        Assert.Equal(Path.Combine(_project, "src/NuGet.Config"), ConfigurationOf(scanned, App));
        Assert.Equal(Path.Combine(_project, "nuget.config"), ConfigurationOf(scanned, "other/Other.csproj"));

        var registries = WriteRegistriesConfigurationWithAMissingFeed();
        var unscanned = await analyzer.GenerateResolveOptions(new[] { App }, _project, scanArguments);
        Assert.Equal(registries, ConfigurationOf(unscanned, App));
    }

    [Fact]
    public void TheScanProxiesBecomeTheRestoreEnvironment()
    {
        var proxies = new Dictionary<ProxyType, Proxy>
        {
            [ProxyType.Http] = new() { Host = "proxy.internal", Port = "3128", User = "scanner" },
            [ProxyType.Https] = new() { Host = "proxy.internal", Port = "3129", User = "scanner", Password = "secret" },
        };

        var environment = _scope.Resolve<INugetProxyBuilder>().GetProxy(proxies);

        Assert.Equal(new Dictionary<string, string>
        {
            ["http_proxy"] = "http://proxy.internal:3128",
            ["https_proxy"] = "http://scanner:secret@proxy.internal:3129",
        }, environment);
    }

    [Fact]
    public async Task ResolvesPackagesConfigWithoutATool()
    {
        StartScan(new ScanArguments(), "/nonexistent");
        File.Copy(Path.Combine(Samples, "Legacy", "packages.config"), Path.Combine(_project, "src", "packages.config"));
        var analyzer = Analyzer<NugetLegacyResolveOptionsAnalyzer>();
        var options = (await analyzer.GenerateResolveOptions(new[] { "src/packages.config", App }, _project, new ScanArguments()))
            .FileResolveConfigurations.Single(configuration => configuration.Key == "src/packages.config").Value;
        var resolver = ResolverFor(options);

        var result = (DependencyResolutionResultV1)await resolver.ResolveDependencies(_project, "src/packages.config", options, new ScanMetadataCollectionScope());
        var newTree = (DependencyResolutionResultV2)await resolver.ResolveDependenciesNewTree(new ScanMetadataCollectionScope(), options, _project, "src/packages.config");

        Assert.Equal(DependencyResolverStatus.Success, result.DependencyResolverStatus);
        Assert.Equal(DependencyResolverStatus.Success, newTree.DependencyResolverStatus);
        foreach (var dependencies in new[] { result.GetDependencies(), newTree.GetDependencies() })
        {
            var byName = dependencies.ToDictionary(d => d.Id.Name);
            Assert.Equal(new[] { "Newtonsoft.Json", "Serilog", "StyleCop.Analyzers" }, byName.Keys.OrderBy(n => n));
            Assert.All(dependencies, d => Assert.True(d.IsDirect));
            Assert.Equal(new[] { "Net45", "Net472" }, byName["Newtonsoft.Json"].TargetFrameworks.OrderBy(f => f));
            Assert.Equal(new[] { "NetStandard20" }, byName["Serilog"].TargetFrameworks);
            Assert.Equal(new[] { "StyleCop.Analyzers" }, dependencies.Where(d => d.IsDevelopment).Select(d => d.Id.Name));
        }
    }

    [Fact]
    public async Task AnUnreadablePackagesConfigFails()
    {
        StartScan(new ScanArguments());
        File.WriteAllText(Path.Combine(_project, "packages.config"), "<packages><package id=");
        var resolver = _scope.ResolveNamed<IDependencyResolver>("NugetLegacyDependencyResolver");

        var result = await resolver.ResolveDependencies(_project, "packages.config", null, new ScanMetadataCollectionScope());
        var newTree = await resolver.ResolveDependenciesNewTree(new ScanMetadataCollectionScope(), null, _project, "packages.config");

        Assert.Equal(DependencyResolverStatus.Failed, result.DependencyResolverStatus);
        Assert.StartsWith("NugetLegacyDependencyResolver failed - ", result.Message);
        Assert.Equal(DependencyResolverStatus.Failed, newTree.DependencyResolverStatus);
        Assert.Empty(newTree.GetDependencies());
    }

    /// <summary>
    /// Writes the file that the registries configuration leaves for NuGet: its only source is a
    /// folder that does not exist. The packages folder of the scan is a new one, so dotnet restore
    /// finds nothing with this configuration.
    /// </summary>
    private string WriteRegistriesConfigurationWithAMissingFeed()
    {
        var path = Path.Combine(_project, ConfigurationsConstants.ConfigurationFolder, "nuget", "NuGet.Config");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, """
            <?xml version="1.0" encoding="utf-8"?>
            <configuration>
              <packageSources>
                <clear />
                <add key="private" value="private-feed" />
              </packageSources>
            </configuration>
            """);
        return path;
    }

    private void StartScan(ScanArguments scanArguments, string path = null)
    {
        scanArguments.EnvironmentVariables = new Dictionary<string, string>
        {
            ["PATH"] = path ?? SystemPath,
            ["NUGET_PACKAGES"] = Path.Combine(_project, ".packages"),
        };
        FoundationContainer.StartScanWithUser(_container, _project, scanArguments);
    }

    /// <summary>
    /// The options analyzer's options for the project; without a NuGet configuration it gives none,
    /// and the resolution configuration's defaults apply.
    /// </summary>
    private async Task<(IDependencyResolver resolver, ResolveOptions options)> ResolverAndOptions(params string[] relativePaths)
    {
        var configuration = await Analyzer<NugetResolveOptionsAnalyzer>()
            .GenerateResolveOptions(relativePaths, _project, CurrentScanArguments);
        var defaults = _scope.Resolve<IEnumerable<IResolutionConfiguration>>().OfType<NugetResolutionConfiguration>().Single();
        var options = configuration.FileResolveConfigurations.GetValueOrDefault(App)
                      ?? new ResolveOptions(defaults.DependencyType, defaults.DependencyResolver);
        return (ResolverFor(options), options);
    }

    private static string ConfigurationOf(DependencyResolutionConfiguration configuration, string manifest) =>
        ((NugetResolveOptions)configuration.FileResolveConfigurations[manifest]).NugetConfigFullPath.Value;

    /// <summary>
    /// Hands the resolver a lock file as the restore would have written it.
    /// </summary>
    private sealed class LockFileService : INugetService
    {
        private readonly ProjectLockFile _lockFile;

        public LockFileService(ProjectLockFile lockFile) => _lockFile = lockFile;

        public Task<Maybe<ProjectLockFile>> ResolveDependencies(string fullFilePath, IScanMetadataCollectionScope scope, string nugetConfigPath = null) =>
            Task.FromResult(Maybe<ProjectLockFile>.Set(_lockFile));

        public Task<bool> IsUnableToResolveThroughCli() => Task.FromResult(false);

        public Peldera.SourceResolver.Infrastructure.DependencyType DependencyType => Peldera.SourceResolver.Infrastructure.DependencyType.Nuget;

        public Task<bool> IsInstalled() => Task.FromResult(true);
    }
}
