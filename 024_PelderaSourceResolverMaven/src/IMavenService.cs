/*
 * Declares Maven dependency resolution for one manifest, given diagnostics scope, options, working
 * directory, relative manifest path and settings file path.
 */
using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Maven
{
    public interface IMavenService {
        Task<DependencyResolutionResult> TryResolveDependencies(IScanMetadataCollectionScope scope, MavenResolveOptions options, string workingDirectory, string relativeFilePath, string pathSettingsFile);
    }
}
