/*
 * Holds a Git reference constraint as a raw reference string. Deconstruct returns that string with
 * the GitReference kind, and ToString prints it after that kind's constraint string and a space.
 */
namespace Peldera.SourceResolver.Carthage.DTO.VersionConstraint
{
    using System;


    using Enum;
    using Extensions;


    public sealed class GitReferenceVersion : IVersionConstraint
    {
        private readonly string _versionReference;

        public GitReferenceVersion(string version)
        {
            _versionReference = version;
        }

        public void Deconstruct(out PackageVersionConstraint constraint, out string versionReference)
        {
            constraint = Kind();
            versionReference = _versionReference;
        }

        public PackageVersionConstraint Kind() => PackageVersionConstraint.GitReference;

        public override string ToString() => PackageVersionConstraint.GitReference.ToConstraintString() + " " + _versionReference;

        /// <summary>
        /// Returns 1 for null or a non-constraint. Different kinds compare the other's kind against
        /// this one, reversing enum order: against Any this gives 0.CompareTo(4), a negative value.
        /// Same kinds compare reference text, culture-invariantly.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (!(obj is IVersionConstraint constraint))
            {
                return 1;
            }

            if (!(obj is GitReferenceVersion gitReferenceVersion))
            {
                return constraint.Kind().CompareTo(Kind());
            }

            return string.Compare(_versionReference, gitReferenceVersion._versionReference, StringComparison.InvariantCulture);
        }
    }
}
