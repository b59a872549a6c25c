/*
 * File names of the regular, private and resolved Cartfile manifests, shared as constants.
 */
namespace Peldera.SourceResolver.Carthage
{
    public static class Constants
    {
        public const string ManifestFileName = "Cartfile";
        public const string PrivateManifestFileName = "Cartfile.private";
        public const string ResolvedManifestFileName = "Cartfile.resolved";
    }
}
