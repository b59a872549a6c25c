namespace Peldera.SourceResolver.PackageManagersDomain.Models.ScanResults
{
    /// <summary>
    /// A manifest and how its resolution went, as the scan-results service stores it.
    /// </summary>
    public sealed record ManifestDto(string ManifestPath, string ResolvingModuleType, string Status, string Message, int DependenciesCount);
}
