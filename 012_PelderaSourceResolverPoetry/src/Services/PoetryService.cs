/*
 * Runs Poetry for one manifest. It checks that Poetry is available, installs dependencies when no
 * lock file exists, generates the versioned tree rows, and passes them to the text-tree resolver,
 * which fills the resolution service supplied by PoetryDependencyResolver. Failures surface as
 * exceptions, which that resolver catches and turns into result statuses.
 */
using Autofac.Core;
using CleanArchitecture.Attributes;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;
using Peldera.SourceResolver.Poetry.Models;

namespace Peldera.SourceResolver.Poetry.Services;

[UseCase]
public sealed class PoetryService : IPoetryService
{
    private readonly IPoetryCommandExecutorService _poetryCommandExecutor;
    private readonly IPoetryDependencyTreeGeneratorService _poetryDependencyTreeGenerator;

    public PoetryService(
        IPoetryCommandExecutorService poetryCommandExecutor,
        IPoetryDependencyTreeGeneratorService poetryDependencyTreeGenerator)
    {
        _poetryCommandExecutor = poetryCommandExecutor;
        _poetryDependencyTreeGenerator = poetryDependencyTreeGenerator;
    }

    public async Task ResolveDependencyTree(IScanMetadataCollectionScope scope, PoetryResolveOptions resolveOptions,
        string baseDirectory, string relativeFilePath, IDependencyResolutionService dependencyResolutionService)
    {
        // A child metadata scope named after the resolver stays open until the method returns,
        // covering every command below.
        using var internalScope = scope.StartNewScope(nameof(PoetryDependencyResolver));
        
        var isPoetryInstalled = await _poetryCommandExecutor.IsPoetryInstalled();
        if (!isPoetryInstalled)
        {
            // PoetryDependencyResolver maps this exception type to MissingDependencies.
            throw new PrerequisiteException("Poetry is not available", ResolvingModuleType.PoetryDependencyResolver,
                DependencyResolverStatus.MissingDependencies);
        }

        // Commands run in the manifest's folder: base /repo with app/pyproject.toml gives
        // /repo/app, and a file at the root gives the base directory itself.
        var workingDirectory = Path.Combine(baseDirectory, Path.GetDirectoryName(relativeFilePath) ?? string.Empty); 
        // Without a lock file, poetry install runs first; a nonzero exit stops resolution here
        // with an exception that the resolver catches.
        if (resolveOptions.LockFile is null)
        {
            var commandResultInstall = await _poetryCommandExecutor.InstallDependencies(workingDirectory);
            if (commandResultInstall.ExitCode != 0)
            {
                throw new DependencyResolutionException("Poetry dependencies tree generator fail to execute command to install dependencies");
            }
        }

        var dependencies = await _poetryDependencyTreeGenerator.GenerateDependencyTree(workingDirectory);

        // The rows, with their depths, versions and development flags, are written into the same
        // service instance that the resolver later ends.
        TextTreeDependencyResolver<PoetryTextTreeRow>.ResolveTreeDependencies(dependencies, dependencyResolutionService);
    }
}
