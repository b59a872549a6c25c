using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.PackageManagersDomain.Models
{
    /// <summary>
    /// HadNothingToDo defaults to false; both results default to null, so either may be absent.
    /// </summary>
    public sealed class PackageManagerResolutionResults
    {
        public bool HadNothingToDo { get; }
        
        public DependencyResolutionResult DependencyResolutionResult { get; }
        public ContainerResolutionResult ContainerResolutionResult { get; }

        public PackageManagerResolutionResults(
            DependencyResolutionResult dependencyResolutionResult = null,
            ContainerResolutionResult containerResolutionResult = null,
            bool hadNothingToDo = false)
        {
            DependencyResolutionResult = dependencyResolutionResult;
            ContainerResolutionResult = containerResolutionResult;
            HadNothingToDo = hadNothingToDo;
        }
    }
}
