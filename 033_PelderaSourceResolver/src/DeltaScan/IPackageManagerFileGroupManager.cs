/*
 * Builds package-manager file groups, keyed by string, from file metadata and the manifest
 * resolving configurations.
 */
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.DeltaScan;

public interface IPackageManagerFileGroupManager
{
    IDictionary<string, PackageManagerFileGroup> GenerateFileGroups(
        IReadOnlyCollection<FileMetadata> filesMetadata, IReadOnlyCollection<ManifestResolvingConfiguration> manifestsConfigurations);
}
