using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.DependenciesResolution.SbomGeneration;

/// <summary>
/// Working aggregate for merging the manifest declarations of one dependency from multiple scan results.
/// </summary>
internal sealed class MergedManifestDependency
{
    /// <summary>
    /// Name and Version are set before use; null! only silences the nullable check.
    /// </summary>
    public string Name { get; set; } = null!;
    public string Version { get; set; } = null!;
    public string? ResolvingModuleType { get; set; }
    public bool IsDevelopmentDependency { get; set; }
    public bool IsPluginDependency { get; set; }
    public bool IsTestDependency { get; set; }

    // File paths that declared this dependency.
    public HashSet<string> RelativeFilePaths = new();
}
