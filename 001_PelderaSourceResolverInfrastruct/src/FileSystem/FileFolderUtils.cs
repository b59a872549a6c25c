/*
 * Checks whether a named file sits beside another file. A bare file name with no folder is checked
 * against the current directory.
 */
namespace Peldera.SourceResolver.Infrastructure.FileSystem
{
    using System.IO;

    public static class FileFolderUtils
    {
        public static bool DoesFileExistInSameFolder(string file1FullPath, string file2Name) =>
            File.Exists(Path.Combine(Path.GetDirectoryName(file1FullPath) ?? string.Empty, file2Name));
    }
}
