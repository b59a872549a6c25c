/*
 * Kinds of version constraint; constraint comparisons use this declared order when two constraints
 * differ in kind.
 */
namespace Peldera.SourceResolver.Carthage.DTO.Enum
{
    public enum PackageVersionConstraint
    {
        Any,
        CompatibleWith,
        AtLeast,
        Exactly,
        GitReference,
    }
}
