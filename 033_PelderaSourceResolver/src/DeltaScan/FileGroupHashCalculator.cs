using System.Text;
using Peldera.FileHashing.Extensions;
using Peldera.SourceResolver.Infrastructure.DeltaScan;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.DeltaScan;

/// <summary>
/// A group's hash is the SHA-256 of its files' paths and fingerprints, in path order, so it
/// changes when a file of the group is added, removed or changed. Its package versions count as
/// fixed when the group holds a lock file.
/// </summary>
public sealed class FileGroupHashCalculator : IFileGroupHashCalculator
{
    private static readonly HashSet<string> LockFileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "package-lock.json", "npm-shrinkwrap.json", "yarn.lock", "composer.lock", "poetry.lock", "Pipfile.lock",
        "packages.lock.json", "go.sum", "Package.resolved", "Cartfile.resolved", "Podfile.lock", "Gemfile.lock",
        "pubspec.lock", "gradle.lockfile"
    };

    public IEnumerable<PackageManagerFileGroupResult> CalculatePackageManagerFileGroupHash(
        IDictionary<string, PackageManagerFileGroup> packageManagerFileGroups, bool ffDeltaScanEnable, int ffDeltaScanTtl) =>
        packageManagerFileGroups.Values.Select(fileGroup =>
        {
            var content = new StringBuilder();
            foreach (var file in fileGroup.Files.OrderBy(file => file.RelativePath, StringComparer.Ordinal))
            {
                content.Append(file.RelativePath).Append(':').Append(file.Size);
                foreach (var fingerprint in file.Fingerprints ?? [])
                {
                    content.Append(':').Append(fingerprint.Type).Append('=').Append(fingerprint.Value);
                }

                content.Append('\n');
            }

            return new PackageManagerFileGroupResult
            {
                PackageManager = fileGroup.PackageManager,
                Hash = Encoding.UTF8.GetBytes(content.ToString()).CalculateSha(HashType.Sha256),
                FixedPackagesVersions = fileGroup.Files.Any(file => LockFileNames.Contains(Path.GetFileName(file.RelativePath)))
            };
        }).ToList();
}
