/*
 * Gives resolve parameters a single member: the manifest file's relative path.
 */
namespace Peldera.SourceResolver.PackageManagersDomain.Models
{
    public interface IManifestFileResolveParams
    {
        string ManifestFileRelativePath { get; }
    }
}
