/*
 * Exposes which regular, private and resolved manifest files a resolve uses.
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
