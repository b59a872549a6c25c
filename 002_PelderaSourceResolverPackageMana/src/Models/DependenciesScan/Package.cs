namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan
{
    /// <summary>
    /// A package named in a manifest, by name and version.
    /// </summary>
    public sealed record Package(string Name, string Version);
}
