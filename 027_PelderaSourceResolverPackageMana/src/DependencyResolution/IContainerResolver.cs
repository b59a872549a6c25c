/*
 * Declares an asynchronous contract that resolves containers under a base directory, shaped by the
 * given resolve options, into a ContainerResolutionResult.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models;
using System.Threading.Tasks;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;

namespace Peldera.SourceResolver.PackageManagersDomain.DependencyResolution
{
    public interface IContainerResolver
    {
        Task<ContainerResolutionResult> ResolveContainers(string baseDirectory, ResolveOptions resolveOptions);
    }
}
