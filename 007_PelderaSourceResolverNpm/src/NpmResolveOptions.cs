using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Npm
{
    public sealed class NpmResolveOptions : ResolveOptions
    {
        /// <summary>
        /// False for a package of a Lerna monorepo: the root's bootstrap installs it, so the
        /// resolver only reads what is installed. The scan resolves the manifests that may install
        /// first.
        /// </summary>
        public bool InstallDependenciesAllowed { get; }

        public NpmResolveOptions(bool installDependenciesAllowed = true)
            : base(DependencyType.Npm, "NpmDependencyResolver")
        {
            InstallDependenciesAllowed = installDependenciesAllowed;
        }
    }
}
