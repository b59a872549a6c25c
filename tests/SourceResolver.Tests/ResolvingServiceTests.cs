/*
 * Checks that the resolving service picks the resolver for a manifest by the name in its
 * ResolveOptions and calls the right method on it. The constructor opens a child lifetime scope
 * that registers two named dependency resolvers and one named container resolver. All three write
 * into the shared _calls list, so each test can read back which resolver ran, in what order and
 * with which path. The service is resolved from that scope so that it sees those registrations.
 */
using Autofac;
using Peldera.SourceResolver.DependenciesResolution;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Xunit;

namespace SourceResolver.Tests;

/// <summary>
/// The resolving service hands each manifest to the resolver registered under the name its
/// options carry.
/// </summary>
public sealed class ResolvingServiceTests : IDisposable
{
    private readonly IContainer _container = ScanHost.Build(new RecordingLogger());
    private readonly List<string> _calls = new();
    /// <summary>
    /// The scope is a child of the container, so Dispose releases it first.
    /// </summary>
    private readonly ILifetimeScope _scope;

    public ResolvingServiceTests()
    {
        _scope = _container.BeginLifetimeScope(builder =>
        {
            builder.RegisterInstance(new NamedResolver("First", _calls)).Named<IDependencyResolver>("First");
            builder.RegisterInstance(new NamedResolver("Second", _calls)).Named<IDependencyResolver>("Second");
            builder.RegisterInstance(new ContainerResolver(_calls)).Named<IContainerResolver>("Containers");
        });
    }

    public void Dispose()
    {
        _scope.Dispose();
        _container.Dispose();
    }

    [Fact]
    public async Task TheResolverNamedInTheOptionsResolvesTheManifest()
    {
        // Each call restarts the scan, so the new-tree switch set for the third call applies to
        // that call only.
        var dependencies = await Resolve("app/package.json", "Second");
        var containers = await Resolve("Dockerfile", "Containers");
        var newTree = await Resolve("app/package.json", "First", new ScanArguments { ShouldUseNewTreeStructure = true });

        // The container resolver is handed the project folder set by StartScan, not the Dockerfile
        // path, while the dependency resolvers get the manifest's relative path.
        Assert.Equal(new[] { "Second:app/package.json", "Containers:/project", "First new tree:app/package.json" }, _calls);
        Assert.Equal("Second", Assert.Single(dependencies.DependencyResolutionResult).Message);
        // A container manifest yields only a container result, and Assert.Same checks that it is
        // the very object the resolver returned.
        Assert.Null(containers.DependencyResolutionResult);
        Assert.Same(ContainerResolver.Result, containers.ContainerResolutionResult);
        Assert.Equal("First", Assert.Single(newTree.DependencyResolutionResult).Message);
    }

    [Fact]
    public async Task AnExcludedManifestIsNotResolvedAndAnUnknownResolverIsAnError()
    {
        // An excluded manifest is expected to get a UserExcluded result whose module type comes
        // from DependencyType.Npm. The empty _calls list at the end shows that no resolver ran,
        // either for it or for the unknown name.
        var excluded = await Resolve("app/package.json", "First", isIgnored: true);

        var result = Assert.Single(excluded.DependencyResolutionResult);
        Assert.Equal(DependencyResolverStatus.UserExcluded, result.DependencyResolverStatus);
        Assert.Equal(ResolvingModuleType.Npm, result.ResolvingModuleType);
        await Assert.ThrowsAsync<InvalidOperationException>(() => Resolve("app/package.json", "Missing"));
        Assert.Empty(_calls);
    }

    private Task<PackageManagerResolutionResults> Resolve(string manifest, string resolver, ScanArguments scanArguments = null,
        bool isIgnored = false)
    {
        // Null arguments become empty ones, so settings from an earlier call in the same test do
        // not carry over.
        ScanHost.StartScan(_container, "/project", scanArguments ?? new ScanArguments());
        return _scope.Resolve<IDependencyResolvingService>().ResolveDependenciesConfig(
            new ManifestResolvingConfiguration(manifest, new ResolveOptions(DependencyType.Npm, resolver), isIgnored));
    }

    private sealed class NamedResolver(string name, List<string> calls) : IDependencyResolver
    {
        public Task<DependencyResolutionResult> ResolveDependencies(string baseDirectory, string relativeFilePath,
            ResolveOptions resolveOptions, IScanMetadataCollectionScope scope)
        {
            calls.Add($"{name}:{relativeFilePath}");
            // Message carries the resolver's name, so a test can tell which resolver produced the
            // result.
            return Task.FromResult<DependencyResolutionResult>(new DependencyResolutionResultV1 { PackageManagerFile = relativeFilePath, Message = name });
        }

        public Task<DependencyResolutionResult> ResolveDependenciesNewTree(IScanMetadataCollectionScope scope,
            ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
        {
            calls.Add($"{name} new tree:{relativeFilePath}");
            return Task.FromResult<DependencyResolutionResult>(new DependencyResolutionResultV1 { PackageManagerFile = relativeFilePath, Message = name });
        }
    }

    private sealed class ContainerResolver(List<string> calls) : IContainerResolver
    {
        /// <summary>
        /// The result is static so the test can compare by reference with what the service returns.
        /// </summary>
        public static readonly ContainerResolutionResult Result = new();

        public Task<ContainerResolutionResult> ResolveContainers(string baseDirectory, ResolveOptions resolveOptions)
        {
            calls.Add($"Containers:{baseDirectory}");
            return Task.FromResult(Result);
        }
    }
}
