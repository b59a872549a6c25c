/*
 * Asynchronously works out delta scan info from the scan arguments, the file metadata and the
 * per-manifest resolving configurations. The result is nullable, so callers must handle a null
 * result.
 */
using Peldera.SourceResolver.Infrastructure.DeltaScan;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.DeltaScan;

public interface IDeltaScanAnalyzer
{ 
    Task<DeltaScanInfo?> GetDeltaScanInfo( 
        IScanArguments scanArguments, 
        IReadOnlyCollection<FileMetadata> metadata, 
        IReadOnlyCollection<ManifestResolvingConfiguration> manifestsConfiguration);
}
