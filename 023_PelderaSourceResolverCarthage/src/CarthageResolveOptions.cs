/*
 * Per-manifest options built by CarthageResolveOptionsAnalyzer: the Cartfile path plus optional
 * private and resolved paths. The base constructor fixes the dependency type to CARTHAGE, which is
 * what CarthageDependencyResolver checks, and sets the resolver name.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Carthage
{
    public class CarthageResolveOptions: ResolveOptions, ICarthageResolveOptions
    {
        public string ManifestFile { get; }
        public string? PrivateManifestFile { get; }
        public string? ResolvedManifestFile { get; }

        public CarthageResolveOptions(string manifestFile, string? privateManifestFile, string? resolvedManifestFile) : base(
            DependencyType.CARTHAGE, nameof(CarthageDependencyResolver))
        {
            ManifestFile = manifestFile;
            PrivateManifestFile = privateManifestFile;
            ResolvedManifestFile = resolvedManifestFile;
        }
    }
}
