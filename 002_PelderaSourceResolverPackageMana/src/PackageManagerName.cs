/*
 * Package managers known by name; Bower is the only member.
 */
namespace Peldera.SourceResolver.PackageManagersDomain
{
    public enum PackageManagerName
    {
        Bower
    }
}
