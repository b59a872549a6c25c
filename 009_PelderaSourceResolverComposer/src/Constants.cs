/*
 * File names of the composer manifest and its lock file.
 */
namespace Peldera.SourceResolver.Composer
{
    public static class Constants
    {
        public const string ManifestFileName = "composer.json";
        public const string LockFileName = "composer.lock";
    }
}
