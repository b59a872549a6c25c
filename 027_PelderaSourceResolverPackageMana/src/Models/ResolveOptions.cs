using Peldera.SourceResolver.Infrastructure;

namespace Peldera.SourceResolver.PackageManagersDomain.Models
{
    /// <summary>
    /// Settable after construction; the constructor takes the type first, then the resolver.
    /// </summary>
    public class ResolveOptions
    {
        public string DependencyResolver { get; set; }

        public DependencyType DependencyType { get; set; }

        /// <summary>
        /// The file is resolved together with a manifest rather than as one of its own, so it is not
        /// counted as a manifest of the scan.
        /// </summary>
        public bool IsAdditionalFile { get; set; }

        public ResolveOptions(DependencyType dependencyType, string dependencyResolver)
        {
            DependencyType = dependencyType;
            DependencyResolver = dependencyResolver;
        }
    }
}
