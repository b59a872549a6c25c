/*
 * Exposes the manifest file's relative path for resolve parameters.
 */
namespace Peldera.SourceResolver.PackageManagersDomain.Models
{
    public interface IManifestFileResolveParams
    {
        string ManifestFileRelativePath { get; }
    }
}
