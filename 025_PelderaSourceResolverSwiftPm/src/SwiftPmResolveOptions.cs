/*
 * Carries per-manifest settings for the SwiftPM resolver: the manifest path, the neighbouring lock
 * file when one was found, and whether to skip this entry; dependency type and resolver name are
 * fixed.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.SwiftPm
{
    public sealed class SwiftPmResolveOptions : ResolveOptions
    {
        public SwiftPmResolveOptions(string manifestFile, string lockFile = null, bool shouldBeIgnored = false) : base(
            DependencyType.SwiftPm, "SwiftDependencyResolver")
        {
            ManifestFile = manifestFile;
            LockFile = lockFile;
            ShouldBeIgnored = shouldBeIgnored;
        }

        public string ManifestFile { get; }
        public string LockFile { get; }
        public bool ShouldBeIgnored { get; }
    }
}
