/*
 * Holds an exact-version constraint as a raw reference string. ToString prints the Exactly
 * constraint string and a space before the reference only when the constraint is flagged as
 * constrained; otherwise it prints the bare reference.
 */
namespace Peldera.SourceResolver.Carthage.DTO.VersionConstraint
{
    using System;


    using Enum;
    using Extensions;


    public sealed class ExactlyVersion : IVersionConstraint
    {
        private readonly string _versionReference;
        /// <summary>
        /// Affects only ToString; Deconstruct and CompareTo ignore it.
        /// </summary>
        private readonly bool _constrained;

        public ExactlyVersion(string version, bool constrained = true)
        {
            _versionReference = version;
            _constrained = constrained;
        }

        public void Deconstruct(out PackageVersionConstraint constraint, out string versionReference)
        {
            constraint = Kind();
            versionReference = _versionReference;
        }

        public PackageVersionConstraint Kind() => PackageVersionConstraint.Exactly;

        public override string ToString() => (_constrained ? PackageVersionConstraint.Exactly.ToConstraintString() + " " : "") + _versionReference;

        /// <summary>
        /// Returns 1 for null or a non-constraint. Different kinds compare the other's kind against
        /// this one, reversing enum order: against AtLeast this gives 2.CompareTo(3), a negative
        /// value. Same kinds compare reference text, so "1.0" orders before "1.0.0".
        /// </summary>
        public int CompareTo(object obj)
        {
            if (!(obj is IVersionConstraint constraint))
            {
                return 1;
            }

            if (!(obj is ExactlyVersion exactlyVersion))
            {
                return constraint.Kind().CompareTo(Kind());
            }

            return string.Compare(_versionReference, exactlyVersion._versionReference, StringComparison.InvariantCulture);
        }
    }
}
