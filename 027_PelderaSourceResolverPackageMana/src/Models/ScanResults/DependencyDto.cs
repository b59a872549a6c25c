using System;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.ScanResults
{
    /// <summary>
    /// One resolved dependency, as the scan-results service stores it.
    /// </summary>
    public sealed record DependencyDto(string Name, string Version, Guid NodeId, bool IsDirect, bool IsDevelopment,
        string ResolvingModuleType, string ManifestPath);
}
