/*
 * Converts between manifest text and the Carthage enums: constraint operators to constraint
 * objects and back, repository type words to the enum and back, and manifest file names to an
 * origin. Unmatched input maps to Unknown, an empty string or a fallback constraint.
 */
using System;
using System.IO;
using Peldera.SourceResolver.Carthage.DTO;
using Peldera.SourceResolver.Carthage.DTO.Enum;
using Peldera.SourceResolver.Carthage.DTO.VersionConstraint;

namespace Peldera.SourceResolver.Carthage.Extensions
{
    public static class CarthageEnumExtensions
    {
        public static IVersionConstraint ToCarthageVersionConstraint(this string constraint, string version)
        {
            // Quoting and numeric form are worked out once for the fallback below, and quotes are
            // stripped only for the parse: "\"1.2.3\"" counts as quoted and as a version number,
            // while "\"main\"" is quoted but not a version.
            var isQuoted = version.StartsWith('"');
            var isVersionNumber = System.Version.TryParse(version.Trim('"'), out _);

            // Used when no operator matches: an empty version means any version, an unquoted or
            // numeric version becomes an exact version, and only a quoted value that does not
            // parse as a version becomes a Git reference.
            IVersionConstraint OtherVersion()
            {
                if (string.IsNullOrEmpty(version))
                    return new AnyVersion();

                if (!isQuoted || isVersionNumber)
                    return new ExactlyVersion(version, false);

                return new GitReferenceVersion(version);
            }

            return constraint switch
            {
                "==" => new ExactlyVersion(version, true),
                ">=" => new AtLeastVersion(version),
                "~>" => new CompatibleWithVersion(version),
                _ => OtherVersion()
            };
        }

        public static string ToConstraintString(this PackageVersionConstraint constraint) =>
            constraint switch
            {
                PackageVersionConstraint.Exactly => "==",
                PackageVersionConstraint.AtLeast => ">=",
                PackageVersionConstraint.CompatibleWith => "~>",
                _ => "",
            };

        public static PackageRepositoryType ToCarthagePackageRepositoryType(this string repositoryType) =>
            repositoryType switch
            {
                "git" => PackageRepositoryType.Git,
                "binary" => PackageRepositoryType.Binary,
                "github" => PackageRepositoryType.Github,
                _ => PackageRepositoryType.Unknown
            };

        public static string ToTypeString(this PackageRepositoryType repositoryType) =>
            repositoryType switch
            {
                PackageRepositoryType.Git => "git",
                PackageRepositoryType.Binary => "binary",
                PackageRepositoryType.Github => "github",
                _ => string.Empty
            };

        /// <summary>
        /// Only the file name is compared, ignoring case, so "/repo/Cartfile.Resolved" maps to
        /// Resolved.
        /// </summary>
        public static PackageOrigin ToCarthagePackageOrigin(this string manifestFileName) =>
            Path.GetFileName(manifestFileName).ToLowerInvariant() switch
            {
                "cartfile" => PackageOrigin.Regular,
                "cartfile.resolved" => PackageOrigin.Resolved,
                "cartfile.private" => PackageOrigin.Private,
                _ => PackageOrigin.Unknown,
            };
    }
}
