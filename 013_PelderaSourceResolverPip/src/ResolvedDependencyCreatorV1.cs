using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Pip
{
    /// <summary>
    /// Builds a V1 pip dependency with the non-direct flags fixed: not dev, root or
    /// transitive-locked, with no subtree, extra data or issues.
    /// </summary>
    public static class ResolvedDependencyCreatorV1
    {
        public static ResolvedDependencyV1 CreatePip(
            string name,
            string version,
            bool isDirect)
            => new(
                name: name,
                version: version,
                isDirect: isDirect,
                isDev: false,
                type: ResolvingModuleType.Pip,
                isTransitiveLocked: false,
                isRoot: false,
                additionalData: null,
                subTree: null,
                issuesDescriptions: null);
    }
}
