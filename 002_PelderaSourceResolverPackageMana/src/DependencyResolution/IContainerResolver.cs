/*
 * Declares an asynchronous contract that turns a base directory and resolve options into a result
 * of resolved container images and their layers.
 */
using System.Threading.Tasks;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;

namespace Peldera.SourceResolver.PackageManagersDomain.DependencyResolution
{
    public interface IContainerResolver
    {
        Task<ContainerResolutionResult> ResolveContainers(
            string baseDirectory,
            ResolveOptions resolveOptions);
    }
}
