/*
 * Exposes three read-only string settings naming manifest files for resolving Carthage
 * dependencies.
 */
namespace Peldera.SourceResolver.Carthage
{
    public interface ICarthageResolveOptions
    {
        string ManifestFile { get; }

        string PrivateManifestFile { get; }

        string ResolvedManifestFile { get; }
    }
}
