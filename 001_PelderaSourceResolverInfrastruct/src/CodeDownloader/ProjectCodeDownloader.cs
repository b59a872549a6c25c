/*
 * Downloads a zip archive of project code to a temporary file, extracts it into the given project
 * folder, then tries to delete the temporary file. DownloadAndExtractCode runs the two private
 * steps in order. Each step logs its own failure and rethrows, so the caller gets the original
 * exception while the log shows which stage failed. Errors during cleanup are only logged, so they
 * never replace an exception from the download or the extraction.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Infra;

namespace Peldera.SourceResolver.Infrastructure.CodeDownloader
{
    public sealed class ProjectCodeDownloader : IProjectCodeDownloader
    {
        private readonly IExtendedLogger _logger;

        public ProjectCodeDownloader(IExtendedLogger logger)
        {
            _logger = logger;
        }

        public async Task DownloadAndExtractCode(Uri projectCodeUrl, string projectFolderPath)
        {
            // Stays empty if the download throws, and File.Exists in the cleanup returns false for
            // an empty path.
            string projectArchiveFilePath = string.Empty;
            try
            {
                projectArchiveFilePath = await DownloadProjectArchive(projectCodeUrl);
                ExtractProjectArchive(projectFolderPath, projectArchiveFilePath);
            }
            finally
            {
                try
                {
                    // Updated to ensure the temporary file deletion happens, even if the file
                    // extraction to the project's folder fails.
                    if (!projectFolderPath.IsNullOrWhitespace() && File.Exists(projectArchiveFilePath))
                    {
                        File.Delete(projectArchiveFilePath);
                    }
                }
                catch (Exception e)
                {
                    _logger.Error($"Failed to delete the temporary project archive file from {projectArchiveFilePath}", e);
                }
            }
        }

        private async Task<string> DownloadProjectArchive(Uri projectCodeUrl)
        {
            try
            {
                // GetTempFileName creates an empty, uniquely named file, which the download then
                // overwrites.
                string tempFile = Path.GetTempFileName();
                using (var client = new WebClient())
                {
                    _logger.Info($"Downloading project from: {projectCodeUrl}", new { projectCodeUrl = projectCodeUrl } );
                    await client.DownloadFileTaskAsync(projectCodeUrl, tempFile);
                    return tempFile;
                }
            }
            catch (Exception e)
            {
                _logger.Error($"Failed to download the project from the supplied URL: {projectCodeUrl}", e);
                throw;
            }
        }

        private void ExtractProjectArchive(string projectFolderPath, string projectArchiveFilePath)
        {
            try
            {
                if (!Directory.Exists(projectFolderPath)) {
                    Directory.CreateDirectory(projectFolderPath);
                }
                // The true argument overwrites files already in the project folder instead of
                // throwing.
                ZipFile.ExtractToDirectory(projectArchiveFilePath, projectFolderPath, true);
            }
            catch (Exception e)
            {
                _logger.Error($"Failed to extract the downloaded project archive file ({projectArchiveFilePath}) to the specified path: {projectFolderPath}", e);
                throw;
            }
        }
    }
}
