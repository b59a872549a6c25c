/*
 * A constraint that accepts any version; it carries no reference, so Deconstruct and ToString both
 * give an empty string.
 */
namespace Peldera.SourceResolver.Carthage.DTO.VersionConstraint
{
    using Enum;


    public sealed class AnyVersion : IVersionConstraint
    {
        public PackageVersionConstraint Kind() => PackageVersionConstraint.Any;

        public void Deconstruct(out PackageVersionConstraint constraint, out string versionReference)
        {
            constraint = Kind();
            versionReference = string.Empty;
        }

        public override string ToString() => string.Empty;

        /// <summary>
        /// Equal only to another AnyVersion. Anything else, including null, gets -1, so this orders
        /// before it.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is AnyVersion)
            {
                return 0;
            }

            return -1;
        }
    }
}
