/*
 * Ties a folder's lifetime to a using block: Create makes the folder and returns the same object,
 * and Dispose deletes it recursively at most once. Existence is checked through the injected file
 * system, but deletion works on the real disk through DirectoryInfo. On Windows a failed delete is
 * retried after resetting file attributes, and failures that remain end up in the log.
 */
using System;
using System.IO;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;

namespace Peldera.SourceResolver.Infrastructure.Utils
{
    public sealed class DisposableFolder : IDisposable
    {
        private readonly Disposable _folderCleaner;
        private readonly IExtendedLogger _logger;
        private readonly IOperatingSystemProvider _operatingSystemProvider;
        private readonly System.IO.Abstractions.IFileSystem _fileSystem;

        /// <summary>
        /// Without an operating system provider the platform is read from the runtime, and without
        /// a file system the real one is used.
        /// </summary>
        public DisposableFolder(string path, IExtendedLogger logger, IOperatingSystemProvider operatingSystemProvider = null,
            System.IO.Abstractions.IFileSystem fileSystem = null)
        {
            Path = path;
            _logger = logger;
            _operatingSystemProvider = operatingSystemProvider;
            _fileSystem = fileSystem ?? new System.IO.Abstractions.FileSystem();
            _folderCleaner = new Disposable(DisposeFolder, logger);
        }

        public DisposableFolder Create()
        {
            // Creating a folder that already exists is not an error.
            _fileSystem.Directory.CreateDirectory(Path);
            return this;
        }

        public string Path { get; }

        public void Dispose()
        {
            // If the folder is missing, the once-only cleaner is not used up, so a later Dispose
            // after the folder appears still deletes it.
            if (_fileSystem.Directory.Exists(Path))
            {
                _folderCleaner.Dispose();
            }
        }

        private void DisposeFolder()
        {
            DirectoryInfo directoryInfo = new(Path);

            try
            {
                directoryInfo.Delete(true);
            }
            catch (Exception exception)
            {
                // Files with attributes such as read-only can block a recursive delete on Windows,
                // so their attributes are reset and the delete is tried again. An error from that
                // retry reaches the Disposable, which logs it.
                if (Directory.Exists(Path) && (_operatingSystemProvider?.IsWindows() ?? OperatingSystem.IsWindows()))
                {
                    ChangeFileAttributes(directoryInfo);
                    directoryInfo.Delete(true);
                }
                else
                {
                    _logger.Error($"Failed to delete {Path}", exception);
                }
            }
        }

        private void ChangeFileAttributes(DirectoryInfo dirInfo)
        {
            try
            {
                // Only files get Normal attributes; directories are walked but keep their own
                // attributes, and an error at one level is logged and stops the walk at that
                // level.
                var files = dirInfo.GetFiles();
                var dirs = dirInfo.GetDirectories();

                foreach (var file in files)
                {
                    file.Attributes = FileAttributes.Normal;
                }

                foreach (var dir in dirs)
                {
                    ChangeFileAttributes(dir);
                }
            }
            catch (Exception exception)
            {
                _logger.Error($"Failed to change file attributes in {Path}", exception);
            }
        }

        public override string ToString()
        {
            return Path;
        }
    }
}
