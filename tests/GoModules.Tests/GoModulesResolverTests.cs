using Autofac;
using Peldera.SourceResolver.GoModules;
using Peldera.SourceResolver.GoModules.GraphParser;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using SourceResolverFoundation.Tests;
using Xunit;

namespace GoModules.Tests;

/// <summary>
/// Samples/GoModules: app/go.mod requires alpha (which requires gamma) and beta; partial/go.mod
/// requires the same and example.com/private, which no replace directive points at. The modules
/// are local folders under modules/ reached through replace directives, and the scan runs go with
/// the network off (GOPROXY=off, GOFLAGS=-mod=mod in the scan's environment variables). Each test
/// copies the sample and resolves it through the container with the real go.
/// </summary>
public sealed class GoModulesResolverTests : ResolverTestBase<GoModulesRegistrarModule>
{
    public GoModulesResolverTests()
        : base(Path.Combine(RepositoryRoot, "tests", "GoModules.Tests", "Samples", "GoModules"))
    {
        StartScan(new ScanArguments());
    }

    [Fact]
    public async Task ResolvesTheRequiredModulesWithTheirRequirements()
    {
        StartScan(new ScanArguments { ShouldUseNewTreeStructure = true });
        var (resolver, options) = await ResolverAndOptions<GoModulesResolveOptionsAnalyzer>("app/go.mod");

        var result = (DependencyResolutionResultV2)await resolver.ResolveDependenciesNewTree(new ScanMetadataCollectionScope(), options, _project, "app/go.mod");

        Assert.Equal(DependencyResolverStatus.SuccessfullyResolved, result.DependencyResolverStatus);
        Assert.Equal(ResolvingModuleType.GoModules, result.ResolvingModuleType);
        Assert.Equal("app/go.mod", result.PackageManagerFile);
        var dependencies = result.Dependencies.ToDictionary(d => d.Id.Name);
        Assert.Equal(new[] { "example.com/alpha", "example.com/beta", "example.com/gamma" }, dependencies.Keys.OrderBy(n => n));
        Assert.Equal(new[] { "v1.0.0", "v1.2.0", "v0.3.0" }, dependencies.Values.OrderBy(d => d.Id.Name).Select(d => d.Id.Version));
        Assert.Equal(new[] { "example.com/alpha", "example.com/beta" }, dependencies.Values.Where(d => d.IsDirect).Select(d => d.Id.Name).OrderBy(n => n));
        Assert.DoesNotContain(result.Dependencies, d => d.IsDevelopment);
        string Name(Guid id) => result.Dependencies.Single(d => d.Id.NodeId == id).Id.Name;
        Assert.Equal(new[] { "example.com/alpha", "example.com/beta" }, result.DependenciesPath.Keys.Select(Name).OrderBy(n => n));
        Assert.Equal(new[] { "example.com/gamma" }, result.DependenciesPath[dependencies["example.com/alpha"].Id.NodeId].Children.Keys.Select(Name));
        Assert.Empty(result.DependenciesPath[dependencies["example.com/beta"].Id.NodeId].Children);
    }

    [Fact]
    public async Task WhenTheGraphFailsTheFallbackAddsTheRequirementsThatCanBeHad()
    {
        var manifest = Path.Combine(_project, "partial", "go.mod");
        var original = File.ReadAllText(manifest);

        var result = await Resolve("partial/go.mod");

        Assert.Equal(DependencyResolverStatus.ResolvedWithFallBackSystem, result.DependencyResolverStatus);
        var dependencies = result.Dependencies.ToDictionary(d => d.Id.Name);
        Assert.Equal(new[] { "example.com/alpha", "example.com/beta", "example.com/gamma" }, dependencies.Keys.OrderBy(n => n));
        Assert.Equal(new[] { true, true, false }, dependencies.Values.OrderBy(d => d.Id.Name).Select(d => d.IsDirect));
        Assert.Equal(new[] { ("example.com/gamma", "v0.3.0") }, dependencies["example.com/alpha"].Children.Select(c => (c.Name, c.Version)));
        Assert.Equal(original, File.ReadAllText(manifest));

        StartScan(new ScanArguments { ShouldResolvePartialResults = false });
        var failed = await Resolve("partial/go.mod");

        Assert.Equal(DependencyResolverStatus.Failed, failed.DependencyResolverStatus);
        Assert.Equal("Failed to run go mod graph command", failed.Message);
        Assert.Empty(failed.Dependencies);
    }

    [Fact]
    public async Task AGraphThatStillFailsAfterTheFallbackIsFailed()
    {
        File.AppendAllText(Path.Combine(_project, "app", "go.mod"), "\nunknown directive\n");

        var result = await Resolve("app/go.mod");

        Assert.Equal(DependencyResolverStatus.Failed, result.DependencyResolverStatus);
        Assert.Contains("unknown directive", result.Message);
    }

    [Fact]
    public async Task AGoSumBesideAGoModIsNotResolvedAgain()
    {
        var configuration = await Analyzer<GoModulesResolveOptionsAnalyzer>()
            .GenerateResolveOptions(new[] { "app/go.mod", "app/go.sum", "app/main.go" }, _project, new ScanArguments());
        var manifestOptions = (GoModulesResolveOptions)configuration.FileResolveConfigurations["app/go.mod"];
        var lockOptions = (GoModulesResolveOptions)configuration.FileResolveConfigurations["app/go.sum"];

        Assert.Equal(2, configuration.FileResolveConfigurations.Count);
        Assert.Equal(Path.Combine(_project, "app", "go.sum"), manifestOptions.LockFile);
        Assert.False(manifestOptions.FileShouldNotBeResolved);
        Assert.True(lockOptions.FileShouldNotBeResolved);

        var result = await ResolverFor(lockOptions)
            .ResolveDependencies(_project, "app/go.sum", lockOptions, new ScanMetadataCollectionScope());

        Assert.Equal(DependencyResolverStatus.ResolvedWithNoDependencies, result.DependencyResolverStatus);
        Assert.Equal("app/go.sum", result.PackageManagerFile);
    }

    [Fact]
    public async Task WithoutGoTheResolverIsUnavailable()
    {
        StartScan(new ScanArguments(), "/nonexistent");

        var result = await Resolve("app/go.mod");

        Assert.Equal(DependencyResolverStatus.Unavailable, result.DependencyResolverStatus);
        Assert.Equal("Go is not available", result.Message);
    }

    [Fact]
    public async Task TheScanProxyReachesGoAsHttpsProxy()
    {
        StartScan(new ScanArguments
        {
            Proxies = new Dictionary<ProxyType, Proxy> { [ProxyType.Http] = new() { Host = "127.0.0.1", Port = "3128", User = "scan", Password = "secret" } }
        });
        var (_, options) = await ResolverAndOptions<GoModulesResolveOptionsAnalyzer>("app/go.mod");

        var recorder = await RecordingCommandExecutor.Record(_scope, scope => scope.ResolveNamed<IDependencyResolver>(options.DependencyResolver)
            .ResolveDependencies(_project, "app/go.mod", options, new ScanMetadataCollectionScope()));

        var graph = Assert.Single(recorder.Runs, run => run.Request.Command == "go mod graph");
        Assert.Equal(Path.Combine(_project, "app"), graph.Request.WorkingDirectory);
        Assert.Equal("http://scan:secret@127.0.0.1:3128", graph.Request.Env["https_proxy"]);
    }

    [Fact]
    public void GraphLinesGiveModulesTheirVersionsAndLinks()
    {
        var service = _scope.Resolve<IDependencyResolutionService>();
        service.SetResolvingModuleType(ResolvingModuleType.GoModules);

        _scope.Resolve<IGraphParserService>().ParseGraph(service, string.Join("\n",
            "example.com/app example.com/alpha@v1.0.0",
            "example.com/alpha@v1.0.0 example.com/beta@v2.0.0+incompatible",
            "example.com/alpha@v1.0.0 example.com/beta@v2.0.0",
            "a-line-without-a-child",
            "example.com/beta@v2.0.0+incompatible example.com/gamma@v0.3.0",
            "example.com/app example.com/beta@v2.0.0"));
        var dependencies = ((DependencyResolutionResultV1)service.EndDependencyResolutionOldTree()).Dependencies.ToDictionary(d => d.Id.Name);

        Assert.Equal(new[] { "example.com/alpha", "example.com/beta", "example.com/gamma" }, dependencies.Keys.OrderBy(n => n));
        Assert.Equal("v2.0.0", dependencies["example.com/beta"].Id.Version);
        Assert.Equal(new[] { true, true, false }, dependencies.Values.OrderBy(d => d.Id.Name).Select(d => d.IsDirect));
        Assert.Equal(new[] { "example.com/beta" }, dependencies["example.com/alpha"].Children.Select(c => c.Name));
        Assert.Equal(new[] { "example.com/gamma" }, dependencies["example.com/beta"].Children.Select(c => c.Name));
    }

    private void StartScan(ScanArguments scanArguments, string path = null)
    {
        scanArguments.EnvironmentVariables = new Dictionary<string, string>
        {
            ["PATH"] = path ?? Environment.GetEnvironmentVariable("PATH"), ["GOPROXY"] = "off", ["GOFLAGS"] = "-mod=mod",
        };
        FoundationContainer.StartScanWithUser(_container, _project, scanArguments);
    }

    private Task<DependencyResolutionResultV1> Resolve(string manifest) => Resolve<GoModulesResolveOptionsAnalyzer>(manifest);
}
