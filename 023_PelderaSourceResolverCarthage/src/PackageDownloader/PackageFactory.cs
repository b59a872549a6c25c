/*
 * Parses one manifest line into a CarthagePackage. The regex splits the line into type, url,
 * optional constraint and version, and extension methods convert those strings into a repository
 * type and a version constraint.
 */
using System.Text.RegularExpressions;
using Peldera.SourceResolver.Carthage.DTO;
using Peldera.SourceResolver.Carthage.DTO.Enum;
using Peldera.SourceResolver.Carthage.Extensions;

namespace Peldera.SourceResolver.Carthage.PackageDownloader
{
    public static class PackageFactory
    {
        public static CarthagePackage LoadPackage(PackageOrigin origin, string packageSpecLine)
        {
            var match = PackageLineMatcher.Match(packageSpecLine);
            var constraint = match.Groups["constraint"].Value;
            var version = match.Groups["version"].Value;
            var type = match.Groups["type"].Value;
            var url = match.Groups["url"].Value;
            
            var versionConstraints = constraint.ToCarthageVersionConstraint(version);
            var repositoryType = type.ToCarthagePackageRepositoryType();

            return new CarthagePackage(origin, repositoryType, url, versionConstraints);
        }

        /// <summary>
        /// Example: `github "owner/repo" ~&gt; 1.2` gives type "github", url "\"owner/repo\"" with
        /// its quotes kept, constraint "~&gt;" and version "1.2". A group that does not match, or
        /// every group when the whole line fails, gives an empty string.
        /// </summary>
        private static readonly Regex PackageLineMatcher = new Regex(
            "^(?<type>\\w+)\\s+(?<url>\"[^\"]*\"|\\S+)\\s*((?<constraint>\\>=|~\\>|==)\\s*)?(?<version>\"[^\"]*\"|\\d+(\\.\\d+)*([+-]\\w+(\\.\\d+)*)?)?\\s*$",
            RegexOptions.Compiled);
    }
}
