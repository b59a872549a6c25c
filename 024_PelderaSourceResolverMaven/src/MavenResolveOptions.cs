/*
 * Maven resolve options that tie a manifest path and an optional configuration file path to the
 * Maven dependency type and the resolver's registered name.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Maven;

public sealed class MavenResolveOptions : ResolveOptions
{
    public string ManifestFile { get; }
    public string ConfigFileFullPath { get; }

    public MavenResolveOptions(string manifestFile, string configFullPath = null) : base(DependencyType.Maven,
        nameof(MavenDependencyResolver))
    {
        ManifestFile = manifestFile;
        // Null when the caller omits it.
        ConfigFileFullPath = configFullPath;
    }
}
