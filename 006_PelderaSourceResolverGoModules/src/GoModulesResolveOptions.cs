/*
 * Holds per-file settings for the Go resolver: the full manifest path, the sibling go.sum path or
 * null, and a flag that makes the resolver skip graph generation. The base constructor fixes the
 * dependency type that the resolver checks.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.GoModules
{
    public sealed class GoModulesResolveOptions : ResolveOptions
    {
        public string ManifestFile { get; }
        public string LockFile { get; }
        
        public bool FileShouldNotBeResolved { get; }

        public GoModulesResolveOptions(string manifestFile, string lockFile = null, bool fileShouldNotBeResolved = false) 
            : base(DependencyType.GoModules, nameof(GoModulesDependencyResolver))
        {
            FileShouldNotBeResolved = fileShouldNotBeResolved;
            ManifestFile = manifestFile;
            LockFile = lockFile;
        }
    }
}
