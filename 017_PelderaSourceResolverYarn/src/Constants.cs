/*
 * Holds the fixed file names of a yarn project: manifest, configuration and lock file.
 */
namespace Peldera.SourceResolver.Yarn
{
    public static class Constants
    {
        public const string ManifestFileName = "package.json";
        public const string ConfigurationFileName = ".yarnrc";
        public const string LockFileName = "yarn.lock";
    }
}
