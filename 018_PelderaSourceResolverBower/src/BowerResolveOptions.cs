/*
 * Options handed to the Bower resolver for one manifest, always production-typed and named for the
 * Bower resolver.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Bower
{
    public sealed class BowerResolveOptions : ResolveOptions
    {
        public string ConfigFilePath { get; }

        public BowerResolveOptions(string configFilePath = null)
            : base(DependencyType.Production, DependencyResolverName.BowerDependencyResolver)
        {
            // A null path becomes an empty string, so ConfigFilePath is never null.
            ConfigFilePath = configFilePath ?? "";
        }
    }
}
