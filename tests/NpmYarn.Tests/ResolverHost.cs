using Autofac;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.Npm;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.Yarn;
using SourceResolverFoundation.Tests;

namespace NpmYarn.Tests;

/// <summary>
/// A copy of a sample project in a temporary folder, scanned by the container that the foundation
/// registrars and the npm and Yarn registrar modules make, as the source resolver joins them.
/// Yarn's cache goes to the temporary folder too (YARN_CACHE_FOLDER in the scan's environment).
/// </summary>
internal sealed class ResolverHost : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "npm-yarn-" + Guid.NewGuid());
    private readonly IContainer _container = FoundationContainer.Build();

    public ResolverHost(string sample, ScanArguments scanArguments = null, Action<ContainerBuilder> register = null)
    {
        ProjectPath = Path.Combine(_root, "project");
        TestFolders.Copy(Path.Combine(AppContext.BaseDirectory, "Samples", sample), ProjectPath);

        ScanArguments = scanArguments ?? new ScanArguments();
        ScanArguments.EnvironmentVariables["YARN_CACHE_FOLDER"] = Path.Combine(_root, "yarn-cache");
        Scope = _container.BeginLifetimeScope(builder =>
        {
            builder.RegisterModule<NpmRegistrarModule>();
            builder.RegisterModule<YarnRegistrarModule>();
            register?.Invoke(builder);
        });
        FoundationContainer.StartScanWithUser(_container, ProjectPath, ScanArguments);
    }

    public string ProjectPath { get; }

    public ScanArguments ScanArguments { get; }

    public ILifetimeScope Scope { get; }

    public string PathOf(string relativePath) => Path.Combine(ProjectPath, relativePath);

    public async Task<DependencyResolutionResult> Resolve(string resolverName, string manifest, ResolveOptions options, bool newTree = false)
    {
        var resolver = Scope.ResolveNamed<IDependencyResolver>(resolverName);
        using var scope = new ScanMetadataCollectionScope();
        return newTree
            ? await resolver.ResolveDependenciesNewTree(scope, options, ProjectPath, manifest)
            : await resolver.ResolveDependencies(ProjectPath, manifest, options, scope);
    }

    /// <summary>
    /// One line a package: "name@version direct|transitive prod|dev -> child@version,…".
    /// </summary>
    public static string[] Describe(DependencyResolutionResult result) =>
        result.GetDependencies()
            .Select(dependency =>
            {
                var children = dependency.GetChildren().Select(child => $"{child.Name}@{child.Version}").OrderBy(c => c, StringComparer.Ordinal).ToList();
                return $"{dependency.Id.Name}@{dependency.Id.Version} {(dependency.IsDirect ? "direct" : "transitive")} {(dependency.IsDevelopment ? "dev" : "prod")}"
                       + (children.Count == 0 ? string.Empty : " -> " + string.Join(",", children));
            })
            .OrderBy(line => line, StringComparer.Ordinal)
            .ToArray();

    public void Dispose()
    {
        Scope.Dispose();
        _container.Dispose();
        Directory.Delete(_root, true);
    }
}
