using System;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Infrastructure.FileSystem
{
    public static class FileSystemExtensions
    {
        /// <summary>
        /// Deletes the file; a failure is logged, not thrown, as in FileSystem.DeleteFile.
        /// </summary>
        public static void DeleteFile(this System.IO.Abstractions.IFileSystem fileSystem, string filePath, IExtendedLogger logger)
        {
            try
            {
                fileSystem.File.Delete(filePath);
            }
            catch (Exception exception)
            {
                logger.Error($"Failed to delete the file {filePath} due to an error", exception);
            }
        }
    }
}
