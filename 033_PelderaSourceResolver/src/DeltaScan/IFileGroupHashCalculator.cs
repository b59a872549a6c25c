/*
 * Computes hash results for package-manager file groups keyed by string. The two flag and TTL
 * arguments are passed alongside the groups.
 */
using Peldera.SourceResolver.Infrastructure.DeltaScan;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.DeltaScan;

public interface IFileGroupHashCalculator
{
    IEnumerable<PackageManagerFileGroupResult> CalculatePackageManagerFileGroupHash(
        IDictionary<string, PackageManagerFileGroup> packageManagerFileGroups, bool ffDeltaScanEnable, int ffDeltaScanTtl);
}
