/*
 * Which kind of source a package came from, with Unknown as the default value.
 */
namespace Peldera.SourceResolver.Carthage.DTO.Enum
{
    public enum PackageOrigin
    {
        Unknown,
        Private,
        Regular,
        Resolved
    }
}
