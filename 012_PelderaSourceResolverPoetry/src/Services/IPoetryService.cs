/*
 * Runs Poetry for one manifest and feeds the resulting dependency tree into the resolution service
 * that the caller passes in.
 */
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Poetry.Services;

public interface IPoetryService
{
    Task ResolveDependencyTree(IScanMetadataCollectionScope scope, PoetryResolveOptions resolveOptions,
        string baseDirectory, string relativeFilePath, IDependencyResolutionService dependencyResolutionService);
}
