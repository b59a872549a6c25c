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

        public ResolveOptions(DependencyType dependencyType, string dependencyResolver)
        {
            DependencyType = dependencyType;
            DependencyResolver = dependencyResolver;
        }
    }
}
