/*
 * Carries the dependencies resolved for one manifest, a flag for a partial result and the
 * manifest's relative path. Deconstruction yields only the first two.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.PackageManagersDomain.Models
{
    public class DependencyServiceResolutionResult<TDependency>
        : IManifestFileResolveParams
    {
        public IReadOnlyCollection<TDependency> Dependencies { get; set; }
        
        public bool IsPartialResult { get; set; }

        public string ManifestFileRelativePath { get; set; }

        public void Deconstruct(
            out IReadOnlyCollection<TDependency> dependencies, 
            out bool isPartialResult)
        {
            dependencies = Dependencies;
            isPartialResult = IsPartialResult;
        }
    }
}
