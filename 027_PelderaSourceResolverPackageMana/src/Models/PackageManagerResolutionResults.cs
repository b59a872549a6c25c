/*
 * Gathers what resolving one manifest produced: a collection of dependency results, a container
 * result, and whether there was nothing to do.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.PackageManagersDomain.Models
{
    public sealed class PackageManagerResolutionResults
    {
        public bool HadNothingToDo { get; }
        
        /// <summary>
        /// A manifest can give several results, e.g. one per project of a workspace.
        /// </summary>
        public IReadOnlyCollection<DependencyResolutionResult> DependencyResolutionResult { get; }
        public ContainerResolutionResult ContainerResolutionResult { get; }

        public PackageManagerResolutionResults(
            DependencyResolutionResult dependencyResolutionResult = null,
            ContainerResolutionResult containerResolutionResult = null,
            bool hadNothingToDo = false)
        {
            // A single result is wrapped in a one-element array so both constructors expose a
            // collection. A null argument leaves the collection null rather than empty.
            DependencyResolutionResult = dependencyResolutionResult == null ? null : new[] { dependencyResolutionResult };
            ContainerResolutionResult = containerResolutionResult;
            HadNothingToDo = hadNothingToDo;
        }

        /// <summary>
        /// This overload never sets ContainerResolutionResult, so it stays null, and the collection
        /// is stored as given, including null.
        /// </summary>
        public PackageManagerResolutionResults(IReadOnlyCollection<DependencyResolutionResult> dependencyResolutionResults, bool hadNothingToDo)
        {
            DependencyResolutionResult = dependencyResolutionResults;
            HadNothingToDo = hadNothingToDo;
        }
    }
}
