using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.PackageManagersDomain.StoreManifestFiles
{
    /// <summary>
    /// Copies the files, keeping their paths relative to the scan folder, into the destination
    /// folder, or, when none is given, into "manifest-files/{scan id}" under the system temp folder.
    /// A file that does not exist is skipped.
    /// </summary>
    public sealed class StoreManifestFiles : IStoreManifestFiles
    {
        private readonly IExtendedLogger _logger;

        public StoreManifestFiles(IExtendedLogger logger)
        {
            _logger = logger;
        }

        public Task Store(string scanDirectory, IScanArguments scanArguments, List<string> relativeFilePaths, string destinationFolder)
        {
            destinationFolder ??= Path.Combine(Path.GetTempPath(), "manifest-files", scanArguments.ScanId.ToString());
            foreach (var relativeFilePath in relativeFilePaths)
            {
                var source = Path.Combine(scanDirectory, relativeFilePath);
                if (!File.Exists(source))
                {
                    continue;
                }

                var destination = Path.Combine(destinationFolder, relativeFilePath);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(source, destination, overwrite: true);
            }

            _logger.Info($"Stored {relativeFilePaths.Count} manifest files of scan {scanArguments.ScanId} in {destinationFolder}");
            return Task.CompletedTask;
        }
    }
}
