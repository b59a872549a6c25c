/*
 * Where a manifest comes from: the file system, Git or Github.
 */
namespace Peldera.SourceResolver.Carthage.DTO.Enum
{
    public enum ManifestOrigin
    {
        FileSystem, Git, Github
    }
}
