/*
 * Describes one Carthage dependency entry (repository type, URL, version constraint and manifest
 * origin), renders it back as a manifest line, and orders packages field by field.
 */
using System;
using Peldera.SourceResolver.Carthage.DTO.Enum;
using Peldera.SourceResolver.Carthage.DTO.VersionConstraint;
using Peldera.SourceResolver.Carthage.Extensions;

namespace Peldera.SourceResolver.Carthage.DTO
{
    public sealed class CarthagePackage : IComparable
    {
        public PackageRepositoryType RepositoryType { get; }
        public string Url { get; }

        public IVersionConstraint VersionConstraint { get; }
        public PackageOrigin Origin { get; }

        public CarthagePackage(PackageOrigin origin, PackageRepositoryType repositoryType, string url, IVersionConstraint versionConstraint)
        {
            VersionConstraint = versionConstraint;
            RepositoryType = repositoryType;
            Url = url;
            Origin = origin;
        }

        /// <summary>
        /// Lets callers unpack a package by position, as in var (origin, _, _, constraint) =
        /// package, to rebuild it with one field changed.
        /// </summary>
        public void Deconstruct(out PackageOrigin origin, out PackageRepositoryType repository, out string url, out IVersionConstraint constraint)
        {
            constraint = VersionConstraint;
            repository = RepositoryType;
            url = Url;
            origin = Origin;
        }

        public override string ToString()
        {
            // If the constraint renders as empty, no space is added and the line is "<type>
            // <url>"; otherwise it is "<type> <url> <constraint>".
            var versionConstraint = string.IsNullOrEmpty(VersionConstraint.ToString()) ? "" : $" {VersionConstraint}";
            return $"{RepositoryType.ToTypeString()} {Url}{versionConstraint}";
        }

        public int CompareTo(object obj)
        {
            // This package compares as less than any argument that is not a package, null
            // included.
            if (obj is not CarthagePackage package)
            {
                return -1;
            }

            // Each step compares the argument against this instance, the reverse of the usual
            // direction, so a sort puts higher origins, types, URLs and constraints first; ties
            // fall through origin, type, URL, then constraint.
            var originResult = package.Origin.CompareTo(Origin);

            if (originResult != 0)
                return originResult;

            var repoTypeResult = package.RepositoryType.CompareTo(RepositoryType);

            if (repoTypeResult != 0)
                return repoTypeResult;

            var urlComparisonResult = String.Compare(package.Url, Url, StringComparison.InvariantCulture);

            if (urlComparisonResult != 0)
            {
                return urlComparisonResult;
            }

            return package.VersionConstraint.CompareTo(VersionConstraint);
        }   
    }
}
