/*
 * Asynchronously turns file metadata into a read-only collection of manifest resolving
 * configurations.
 */
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.DependenciesResolution;

public interface IResolutionConfigurationGenerator
{
    Task<IReadOnlyCollection<ManifestResolvingConfiguration>> GetConfigurationsForManifestFiles(
        IEnumerable<FileMetadata> files);
}
