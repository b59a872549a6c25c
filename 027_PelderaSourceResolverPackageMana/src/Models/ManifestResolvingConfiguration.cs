/*
 * Pairs a manifest's relative path with the options used to resolve it and a flag that marks it
 * ignored. All three values are fixed at construction.
 */
namespace Peldera.SourceResolver.PackageManagersDomain.Models
{
    public sealed class ManifestResolvingConfiguration 
        : IManifestFileResolveParams
    {
        public string ManifestFileRelativePath { get; }
        
        public ResolveOptions ResolveOptions { get; }

        public bool IsIgnored { get; }

        public ManifestResolvingConfiguration(
            string manifestFileRelativePath,
            ResolveOptions resolveOptions,
            bool isIgnored)
        {
            ManifestFileRelativePath = manifestFileRelativePath;
            ResolveOptions = resolveOptions;
            IsIgnored = isIgnored;
        }
    }
}
