/*
 * Wraps System.IO file and directory calls, gzip decompression and tar reading behind IFileSystem,
 * and reports through the injected logger. A missing file is not an error for the reads: they log
 * at info level and return an empty string. The delete, move, directory creation, decompress and
 * restore operations catch every exception and only log it, so callers see failures nowhere but
 * the log. Writes create the parent folder first. Tar lookups strip leading dots and slashes from
 * the requested path and follow link entries by recursing on their target.
 */
namespace Peldera.SourceResolver.Infrastructure.FileSystem
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Threading.Tasks;
    using ICSharpCode.SharpZipLib.GZip;
    using Peldera.Infra;
    using Peldera.Logging.Abstractions.Interfaces;
    using SharpCompress.Archives.Tar;

    /// <summary>
    /// Represents a thin wrapper around classes in System.IO namespaces to abstract the real implementation
    /// </summary>
    public sealed class FileSystem : IFileSystem
    {
        /// <summary>
        /// Only state held by the instance; no file handles survive between calls.
        /// </summary>
        private readonly IExtendedLogger _logger;

        public FileSystem(IExtendedLogger logger) => this._logger = logger;

        /// <inheritdoc />
        public string ReadFile(string filePath)
        {
            Ensure.NotNullOrEmpty(nameof(filePath), filePath);

            // A missing file gives an empty string, which callers cannot tell apart from an empty
            // existing file.
            if (!File.Exists(filePath))
            {
                this._logger.Info($"The file {filePath} was not found!");
                return string.Empty;
            }

            // StreamReader detects the encoding from a byte order mark and otherwise decodes as
            // UTF-8.
            using var reader = new StreamReader(filePath);
            return reader.ReadToEnd();
        }

        /// <inheritdoc />
        public async Task<string> ReadFileAsync(string filePath)
        {
            Ensure.NotNullOrEmpty(nameof(filePath), filePath);

            // Same missing-file rule as ReadFile: log at info level and return an empty string.
            if (!File.Exists(filePath))
            {
                this._logger.Info($"The file {filePath} was not found!");
                return string.Empty;
            }

            using var reader = new StreamReader(filePath);
            return await reader.ReadToEndAsync();
        }

        /// <inheritdoc />
        public void WriteFile(string filePath, string fileContent)
        {
            Ensure.NotNullOrEmpty(nameof(filePath), filePath);
            Ensure.NotNullOrEmpty(nameof(fileContent), fileContent);

            // DirectoryInfo.Create makes every missing ancestor and does nothing when the folder
            // exists, so writing out/a/b.txt works on a fresh tree. The null check covers a path
            // with no parent folder.
            var directory = new FileInfo(filePath).Directory;
            directory?.Create();

            // Overwrites any existing file and writes UTF-8 without a byte order mark.
            File.WriteAllText(filePath, fileContent);
        }

        /// <inheritdoc />
        public void WriteFile(string filePath, byte[] fileContent)
        {
            Ensure.NotNullOrEmpty(nameof(filePath), filePath);
            Ensure.NotNull(nameof(fileContent), fileContent);

            new FileInfo(filePath).Directory?.Create();
            File.WriteAllBytes(filePath, fileContent);
        }

        public async Task WriteFileAsync(string filePath, string content)
        {
            Ensure.NotNullOrEmpty(nameof(filePath), filePath);
            Ensure.NotNullOrEmpty(nameof(content), content);

            new FileInfo(filePath).Directory?.Create();
            // StreamWriter here truncates an existing file. The await using flushes and disposes
            // asynchronously before the task completes.
            var writer = new StreamWriter(filePath);
            await using (writer)
            {
                await writer.WriteAsync(content);
            }
        }

        /// <inheritdoc />
        public Task<string[]> ReadAllLinesAsync(string filePath) => File.ReadAllLinesAsync(filePath);

        /// <inheritdoc />
        public Task WriteLinesAsync(string filePath, IEnumerable<string> content) =>
            File.WriteAllLinesAsync(filePath, content);

        /// <inheritdoc />
        public StreamWriter GetStreamWriter(string filePath) => File.CreateText(filePath);

        /// <inheritdoc />
        public bool DirectoryExists(string path) => Directory.Exists(path);

        /// <inheritdoc />
        public void DeleteSubDirectories(string path, bool recursive = false)
        {
            // Only the immediate subfolders are removed, and files directly in path stay. With
            // recursive false, deleting a non-empty subfolder fails; that is logged and the loop
            // moves on. GetDirectories sits outside the try, so a missing path throws to the
            // caller.
            foreach (string subDirectory in Directory.GetDirectories(path))
                try
                {
                    Directory.Delete(subDirectory, recursive);
                }
                catch (Exception ex)
                {
                    this._logger.Error($"Failed to delete {subDirectory}", ex);
                }
        }

        /// <inheritdoc />
        public void CreateDirectory(string path)
        {
            try
            {
                // Creates missing ancestors too and does nothing if the folder already exists.
                Directory.CreateDirectory(path);
            } catch (Exception exception)
            {
                this._logger.Error($"Failed to create {path}", exception);
            }
        }

        /// <inheritdoc />
        public bool FileExists(string path) => File.Exists(path);

        /// <inheritdoc />
        public void DeleteFile(string filePath)
        {
            try
            {
                // File.Delete does not throw for a file that is not there, so only real failures
                // such as access errors reach the log.
                File.Delete(filePath);
            } catch (Exception exception)
            {
                this._logger.Error($"Failed to delete the file {filePath} due to an error", exception);
            }
        }

        /// <inheritdoc />
        public void MoveFile(string originFilePath, string destFilePath)
        {
            try
            {
                // This overload fails when the destination exists. The failure is only logged and
                // the source stays in place.
                File.Move(originFilePath, destFilePath);
            } catch (Exception exception)
            {
                this._logger.Error(
                    $"Failed to move the file from {originFilePath} to {destFilePath} due to an error",
                    exception);
            }
        }

        /// <inheritdoc />
        public async Task DecompressStream(Stream stream, string filePath)
        {
            Ensure.NotNull(nameof(stream), stream);

            try
            {
                // File.Create makes or truncates the target before decompressing, so after a
                // failure a partial or empty file can remain.
                await using FileStream decompressedFileStream = File.Create(filePath);
                // The true argument makes SharpZipLib own the streams, so the passed stream should
                // not be used after this call.
                GZip.Decompress(
                    stream,
                    decompressedFileStream,
                    true);
            } catch (Exception e)
            {
                this._logger.Error($"Failed to decompress stream to {filePath} due to an error", e);
            }
        }

        /// <inheritdoc />
        public IEnumerable<string> EnumerateFiles(
            string path,
            string searchPattern,
            SearchOption searchOptions) => Directory.EnumerateFiles(
            path,
            searchPattern,
            searchOptions);

        /// <inheritdoc />
        public void RestoreContent(string filePath, string fileContent)
        {
            Ensure.NotNullOrEmpty(nameof(filePath), filePath);

            try
            {
                // Empty or null content deletes the file instead of writing it, so restoring a
                // file that had no original content removes it. For example, RestoreContent(path,
                // "") ends in DeleteFile.
                if (string.IsNullOrEmpty(fileContent)) this.DeleteFile(filePath);
                else
                {
                    // Unlike WriteFile, File.CreateText does not create a missing parent folder;
                    // that error is caught and logged.
                    StreamWriter file = File.CreateText(filePath);
                    using (file)
                    {
                        file.Write(fileContent);
                        file.Close();
                    }
                }
            } catch (Exception e)
            {
                this._logger.Error($"Failed to restore original content to {filePath} due to an error", e);
            }
        }

        /// <inheritdoc />
        public long FileSize(string filePath) => new FileInfo(filePath).Length;

        /// <inheritdoc />
        public string GetFileFromTar(string tarPath, string relativeFilePath)
        {
            // A non-tar path yields an empty string after a warning, the same result as an entry
            // that is not found.
            if (!TarArchive.IsTarFile(tarPath))
            {
                this._logger.Warning($"{tarPath} is not a tar file.");
                return string.Empty;
            }

            // TrimStart drops any leading run of these characters. "./src/app.config" becomes
            // "src/app.config", "../a" becomes "a", and ".hidden" becomes "hidden".
            relativeFilePath = relativeFilePath.TrimStart('.', '/', '\\');

            using var archive = TarArchive.Open(tarPath);

            // The first non-directory entry whose string form equals the trimmed path wins. The
            // comparison is ordinal and case-sensitive.
            var entry = archive.Entries.FirstOrDefault(
                x =>
                    !x.IsDirectory && x.ToString().Equals(relativeFilePath));

            // A link entry is resolved by a recursive call on its LinkTarget, which reopens the
            // archive and trims the target the same way. A regular entry is read as text.
            if (entry != null) return
                string.IsNullOrEmpty(entry.LinkTarget) ? ReadFile(entry.OpenEntryStream()) :
                    this.GetFileFromTar(tarPath, entry.LinkTarget);

            this._logger.Debug($"{relativeFilePath} was not found in {tarPath}.");

            return string.Empty;
        }

        /// <inheritdoc />
        public byte[] GetBinaryFileFromTar(string tarPath, string relativeFilePath)
        {
            // Entries are matched as in GetFileFromTar, and a link is followed to its target.
            if (!TarArchive.IsTarFile(tarPath))
            {
                this._logger.Warning($"{tarPath} is not a tar file.");
                // Unlike GetFileFromTar, this returns null rather than an empty value, for both a
                // non-tar file and a missing entry.
                return null;
            }

            relativeFilePath = relativeFilePath.TrimStart('.', '/', '\\');

            using var archive = TarArchive.Open(tarPath);
            var entry = archive.Entries.FirstOrDefault(x => !x.IsDirectory && x.ToString().Equals(relativeFilePath));
            if (entry == null)
            {
                this._logger.Debug($"{relativeFilePath} was not found in {tarPath}.");
                return null;
            }

            if (!string.IsNullOrEmpty(entry.LinkTarget))
            {
                return this.GetBinaryFileFromTar(tarPath, entry.LinkTarget);
            }

            // The whole entry is copied into memory before the array is returned.
            using var content = new MemoryStream();
            using (var entryStream = entry.OpenEntryStream())
            {
                entryStream.CopyTo(content);
            }

            return content.ToArray();
        }

        /// <summary>
        /// Disposing the reader also closes the tar entry stream it reads from.
        /// </summary>
        private static string ReadFile(Stream fileStream)
        {
            using var reader = new StreamReader(fileStream);
            return reader.ReadToEnd();
        }
    }
}
