/*
 * Declares resolution through the native resolver, which may return a partial result when some
 * dependencies fail.
 */
namespace Peldera.SourceResolver.Maven.MavenApi
{
    using System.Threading.Tasks;
    using Peldera.SourceResolver.Infrastructure.Diagnostics;
    using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

    public interface INativeMavenApiService {
        Task<DependencyResolutionResult> TryResolvePartialResults(string baseDirectory, string manifestFileRelativePath, IScanMetadataCollectionScope mavenScope);
    }
}
