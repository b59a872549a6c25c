/*
 * Holds a compatible-with constraint as a raw reference string. Deconstruct returns that string
 * with the CompatibleWith kind, and ToString prints it after that kind's constraint string and a
 * space.
 */
namespace Peldera.SourceResolver.Carthage.DTO.VersionConstraint
{
    using System;


    using Enum;
    using Extensions;

    public sealed class CompatibleWithVersion : IVersionConstraint
    {
        private readonly string _versionReference;

        public CompatibleWithVersion(string version)
        {
            _versionReference = version;
        }

        public void Deconstruct(out PackageVersionConstraint constraint, out string versionReference)
        {
            constraint = Kind();
            versionReference = _versionReference;
        }

        public PackageVersionConstraint Kind() => PackageVersionConstraint.CompatibleWith;

        public override string ToString() => PackageVersionConstraint.CompatibleWith.ToConstraintString() + " " + _versionReference;

        /// <summary>
        /// Returns 1 for null or a non-constraint. Different kinds compare the other's kind against
        /// this one, reversing enum order: against AtLeast this gives 2.CompareTo(1), a positive
        /// value. Same kinds compare reference text, so "10.0" orders before "2.0".
        /// </summary>
        public int CompareTo(object obj)
        {
            if (!(obj is IVersionConstraint constraint))
            {
                return 1;
            }

            if (!(obj is CompatibleWithVersion compatibleWithVersion))
            {
                return constraint.Kind().CompareTo(Kind());
            }

            return string.Compare(_versionReference, compatibleWithVersion._versionReference, StringComparison.InvariantCulture);
        }
    }
}
