using System.IO;
using Peldera.SourceResolver.Infrastructure.FileSystem;

namespace Peldera.SourceResolver.Npm.Util
{
    /// <summary>
    /// The file names of an npm project and the look-up of the Lerna project a package belongs to.
    /// </summary>
    public static class NpmFiles
    {
        public const string ManifestFileName = "package.json";
        public const string LockFileName = "package-lock.json";
        public const string HiddenLockFileName = "node_modules/.package-lock.json";
        public const string LernaConfigurationFileName = "lerna.json";
        public const string YarnLockFileName = "yarn.lock";

        /// <summary>
        /// The nearest folder above the manifest's own, up to the base directory, that holds a
        /// lerna.json; null when there is none.
        /// </summary>
        public static string FindLernaRoot(IFileSystem fileSystem, string manifestDirectory, string baseDirectory)
        {
            var baseFullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDirectory));
            var directory = Path.GetDirectoryName(Path.GetFullPath(manifestDirectory));
            while (directory != null && directory.StartsWith(baseFullPath))
            {
                if (fileSystem.FileExists(Path.Combine(directory, LernaConfigurationFileName)))
                {
                    return directory;
                }

                directory = Path.GetDirectoryName(directory);
            }

            return null;
        }
    }
}
