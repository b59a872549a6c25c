/*
 * Kinds of package repository, with Unknown as the default value.
 */
namespace Peldera.SourceResolver.Carthage.DTO.Enum
{
    public enum PackageRepositoryType
    {
        Unknown,
        Git,
        Binary,
        Github
    }
}
