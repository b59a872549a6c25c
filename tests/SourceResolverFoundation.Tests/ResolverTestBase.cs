using System.Runtime.CompilerServices;
using Autofac;
using Autofac.Core;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Xunit;

namespace SourceResolverFoundation.Tests;

/// <summary>
/// What the tests of one package manager share: a copy of its sample in a temporary project, the
/// foundation container, and a lifetime scope with the part's registrar module, as the source
/// resolver joins the part. Public, as the xunit test classes that derive from it must be.
/// </summary>
public abstract class ResolverTestBase<TRegistrarModule> : IDisposable
    where TRegistrarModule : IModule, new()
{
    /// <summary>
    /// The test's temporary folder: the project, and what a test puts beside it (a repository, a home, a bin folder).
    /// </summary>
    protected readonly string _root = Path.Combine(Path.GetTempPath(), "resolver-tests-" + Guid.NewGuid().ToString("N"));
    protected readonly string _project;
    protected readonly IContainer _container = FoundationContainer.Build();
    protected readonly ILifetimeScope _scope;

    /// <param name="sample">The folder copied into the project; null leaves the project's files to the test.</param>
    /// <param name="register">What the host registers beside the part's module.</param>
    protected ResolverTestBase(string sample, Action<ContainerBuilder> register = null)
    {
        _project = Path.Combine(_root, "project");
        _scope = _container.BeginLifetimeScope(builder =>
        {
            builder.RegisterModule<TRegistrarModule>();
            register?.Invoke(builder);
        });
        if (sample != null)
        {
            TestFolders.Copy(sample, _project);
        }
    }

    protected static string RepositoryRoot => TestFolders.RepositoryRoot;

    /// <summary>
    /// The arguments of the scan that was started last, as the scan hands them to the analyzers.
    /// </summary>
    protected IScanArguments CurrentScanArguments => _scope.Resolve<IScanArgumentsProvider>().GetScanArguments();

    /// <summary>
    /// The part's options analyzer, among those the scan asks.
    /// </summary>
    protected TAnalyzer Analyzer<TAnalyzer>() where TAnalyzer : IResolveOptionsAnalyzer =>
        _scope.Resolve<IEnumerable<IResolveOptionsAnalyzer>>().OfType<TAnalyzer>().Single();

    /// <summary>
    /// The resolver registered under the name that the options carry.
    /// </summary>
    protected IDependencyResolver ResolverFor(ResolveOptions options) => _scope.ResolveNamed<IDependencyResolver>(options.DependencyResolver);

    /// <summary>
    /// The options that the part's analyzer gives the one file it takes among those listed, and
    /// the resolver they name.
    /// </summary>
    protected async Task<(IDependencyResolver resolver, ResolveOptions options)> ResolverAndOptions<TAnalyzer>(params string[] files)
        where TAnalyzer : IResolveOptionsAnalyzer
    {
        var configuration = await Analyzer<TAnalyzer>().GenerateResolveOptions(files, _project, CurrentScanArguments);
        var options = Assert.Single(configuration.FileResolveConfigurations).Value;
        return (ResolverFor(options), options);
    }

    /// <summary>
    /// The old-tree result of the one manifest, resolved with the options the part's analyzer gives it.
    /// </summary>
    protected async Task<DependencyResolutionResultV1> Resolve<TAnalyzer>(string manifest) where TAnalyzer : IResolveOptionsAnalyzer
    {
        var (resolver, options) = await ResolverAndOptions<TAnalyzer>(manifest);
        return (DependencyResolutionResultV1)await resolver.ResolveDependencies(_project, manifest, options, new ScanMetadataCollectionScope());
    }

    public virtual void Dispose()
    {
        _scope.Dispose();
        _container.Dispose();
        if (Directory.Exists(_root))
        {
            Directory.Delete(_root, true);
        }
    }
}

/// <summary>
/// The repository's root, found from this file's place, and the copy of a sample folder.
/// </summary>
internal static class TestFolders
{
    public static readonly string RepositoryRoot = FindRepositoryRoot();

    /// <summary>
    /// Copies the files under the source folder into the target folder (made if missing) by their relative paths.
    /// </summary>
    public static void Copy(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var destination = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination);
        }
    }

    private static string FindRepositoryRoot([CallerFilePath] string sourceFile = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(sourceFile)!, "..", ".."));
}
