/*
 * Fixed file names for the Swift package manifest and its lock file.
 */
namespace Peldera.SourceResolver.SwiftPm
{
    public static class Constants
    {
        public const string ManifestFileName = "Package.swift";
        public const string ResolvedManifestFileName = "Package.resolved";
    }
}
