using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Infrastructure.FileSystem
{
    /// <summary>
    /// File access behind an interface so it can be replaced, for example in tests.
    /// </summary>
    public interface IFileSystem
    {
        string ReadFile(string filePath);

        void WriteFile(string filePath, string fileContent);

        /// <summary>
        /// Writes the bytes to the file, creating its folder when absent.
        /// </summary>
        void WriteFile(string filePath, byte[] fileContent);

        bool DirectoryExists(string path);

        /// <summary>
        /// Recursive defaults to false.
        /// </summary>
        void DeleteSubDirectories(string path, bool recursive = false);

        void CreateDirectory(string path);

        bool FileExists(string path);

        void DeleteFile(string filePath);

        void MoveFile(string originFilePath, string destFilePath);

        long FileSize(string filePath);

        /// <summary>
        /// Writes the decompressed content of the stream to the given path.
        /// </summary>
        Task DecompressStream(Stream stream, string filePath);

        IEnumerable<string> EnumerateFiles(string path, string searchPattern, SearchOption searchOptions);

        /// <summary>
        /// Writes content back to a file, separately from WriteFile.
        /// </summary>
        void RestoreContent(string filePath, string fileContent);

        /// <summary>
        /// Reads one file from a tar archive, addressed by its path inside the archive.
        /// </summary>
        string GetFileFromTar(string tarPath, string relativeFilePath);

        /// <summary>
        /// The bytes of one file in a tar archive, or null when the archive does not hold it.
        /// </summary>
        byte[] GetBinaryFileFromTar(string tarPath, string relativeFilePath);

        Task<string> ReadFileAsync(string filePath);
        Task WriteFileAsync(string filePath, string content);
        Task<string[]> ReadAllLinesAsync(string filePath);
        Task WriteLinesAsync(string filePath, IEnumerable<string> content);
        StreamWriter GetStreamWriter(string filePath);
    }
}
