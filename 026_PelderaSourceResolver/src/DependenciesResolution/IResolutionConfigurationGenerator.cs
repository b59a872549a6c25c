/*
 * Declares the contract that turns scanned file metadata into one resolving configuration per
 * manifest file, produced asynchronously.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.DependenciesResolution
{
    public interface IResolutionConfigurationGenerator
    {
        Task<IEnumerable<ManifestResolvingConfiguration>> GetConfigurationsForManifestFiles(
            IEnumerable<FileMetadata> files);
    }
}
