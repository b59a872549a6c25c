/*
 * Holds an at-least constraint as a raw reference string. Deconstruct returns that string with the
 * AtLeast kind, and ToString prints it after the kind's constraint string and a space.
 */
namespace Peldera.SourceResolver.Carthage.DTO.VersionConstraint
{
    using System;


    using Enum;
    using Extensions;


    public sealed class AtLeastVersion : IVersionConstraint
    {
        private readonly string _versionReference;

        public PackageVersionConstraint Kind() => PackageVersionConstraint.AtLeast;

        public AtLeastVersion(string version)
        {
            _versionReference = version;
        }

        public void Deconstruct(out PackageVersionConstraint constraint, out string versionReference)
        {
            constraint = PackageVersionConstraint.AtLeast;
            versionReference = _versionReference;
        }

        public override string ToString() => PackageVersionConstraint.AtLeast.ToConstraintString() + " " + _versionReference;

        /// <summary>
        /// Returns 1 for null or a non-constraint. Different kinds compare the other's kind against
        /// this one, reversing enum order: against Exactly this gives 3.CompareTo(2), a positive
        /// value. Same kinds compare reference text, not versions, so "1.10" orders before "1.9".
        /// </summary>
        public int CompareTo(object obj)
        {
            if (!(obj is IVersionConstraint constraint))
            {
                return 1;
            }

            if (!(obj is AtLeastVersion atLeastVersion))
            {
                return constraint.Kind().CompareTo(Kind());
            }

            return string.Compare(_versionReference, atLeastVersion._versionReference, StringComparison.InvariantCulture);
        }
    }
}
