/*
 * Extracts archives found under a project folder, then archives found inside what was extracted,
 * down to a configured depth, and returns the folders it created so they can be removed later.
 * ExtractArchives takes the depth and extensions from the scan arguments when they are set and
 * from the configuration otherwise, then hands off to ExtractArchivesRecursively. That method
 * lists the files, picks the matching archives through ArchivesToExtract and calls itself on each
 * new folder with one less depth. Folders that existed before extraction are left out of the
 * result.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;

namespace Peldera.SourceResolver.FolderAnalysis.FileExtract
{
    public sealed class CompressedFileExtractorService : ICompressedFileExtractor
    {
        private readonly IScanArguments _scanArguments;
        private readonly ISourceResolverConfiguration _sourceResolverConfiguration;
        private readonly IFileExtractor _fileExtractor;
        private readonly IFileSystem _fileSystem;
        private readonly IExtendedLogger _logger;

        public CompressedFileExtractorService(IScanArgumentsProvider scanArgumentsProvider,
                                              ISourceResolverConfiguration sourceResolverConfiguration,
                                              IFileExtractor fileExtractor, IFileSystem fileSystem,
                                              IExtendedLogger logger)
        {
            // The provider is queried once, at construction.
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _sourceResolverConfiguration = sourceResolverConfiguration;
            _fileExtractor = fileExtractor;
            _fileSystem = fileSystem;
            _logger = logger;
        }

        public ICollection<string> ExtractArchives(string projectPath)
        {
            int depth = _scanArguments.ExtractDepth ?? _sourceResolverConfiguration.ExtractDepth;

            // A configured string such as "zip, jar " becomes the extensions zip and jar; a list
            // in the scan arguments is used as is.
            IEnumerable<string>
                extractArchives = _scanArguments.ExtractArchives ??
                                  ParseEnvVariables(_sourceResolverConfiguration.ExtractArchives);

            _logger.Debug("Configured extensions: " + String.Join(',', extractArchives));
            _logger.Debug($"Configured depth: {depth}");

            return ExtractArchivesRecursively(projectPath, depth, extractArchives);
        }

        private static IEnumerable<string> ParseEnvVariables(string extensions)
        {
            return extensions.Split(',').Select(x => x.Trim());
        }

        private ICollection<string> ExtractArchivesRecursively(string path, int depth, IEnumerable<string> archivesExtensions)
        {
            var extractedFolders = new List<string>();

            // A depth of 2 extracts the top-level archives and the archives found directly in
            // their contents, then stops; zero or a negative depth extracts nothing.
            if (depth <= 0)
            {
                return extractedFolders;
            }

            // The listing is taken once, before any extraction, and reused for every extension in ArchivesToExtract.
            IEnumerable<string> filesInPath = _fileSystem.EnumerateFiles(path, "*", SearchOption.AllDirectories).ToList();

            foreach (string archive in ArchivesToExtract(archivesExtensions, filesInPath))
            {
                // An archive /p/lib/a.zip goes to the folder /p/lib/a, next to it.
                string extractFolderName = Path.Combine(Path.GetDirectoryName(archive) ?? string.Empty,
                                                        Path.GetFileNameWithoutExtension(archive));

                // A folder that already exists is not recorded, so its removal is skipped, and it
                // is not deleted if extraction fails.
                bool shouldSkipFolderCleanup = _fileSystem.DirectoryExists(extractFolderName);

                try
                {
                    _logger.Debug("Extracting: " + archive);

                    if (!shouldSkipFolderCleanup)
                    {
                        // The folder is recorded before extraction, so it stays in the result even
                        // when extraction fails below.
                        extractedFolders.Add(extractFolderName);
                        _logger.Debug("Scheduling folder removal for " + extractFolderName);
                    }
                    else
                    {
                        _logger.Debug(extractFolderName + " already exists folder removal will be skipped");
                    }

                    _fileExtractor.ExtractZip(archive, extractFolderName);

                    // Recursion lists only the new folder, so nested archives are reached here
                    // rather than through the outer listing, which was taken before extraction.
                    List<string> foldersExtracted =
                        ExtractArchivesRecursively(extractFolderName, depth - 1, archivesExtensions).ToList();

                    extractedFolders = extractedFolders.Concat(foldersExtracted).ToList();
                }
                catch (Exception e)
                {
                    _logger.Error("Could not extract from file: " + archive, e);

                    // The failure is logged and the loop goes on with the next archive; nothing is
                    // rethrown.
                    if (_fileSystem.DirectoryExists(extractFolderName) && !shouldSkipFolderCleanup)
                    {
                        _fileSystem.DeleteSubDirectories(extractFolderName, true);
                    }
                }
            }

            return extractedFolders;
        }

        private static IEnumerable<string> ArchivesToExtract(IEnumerable<string> archivesExtensions, IEnumerable<string> filesInPath)
        {
            // Results are grouped by extension order, then by listing order: with the extensions
            // zip, jar and the files a.jar, b.zip, b.zip comes first. Matching needs a dot before
            // the extension and ignores case, so x.ZIP matches zip but xzip does not.
            return archivesExtensions.SelectMany(archiveExtensions =>
                                                     filesInPath.Where(s =>
                                                                           s.EndsWith("." + archiveExtensions,
                                                                                      StringComparison.InvariantCultureIgnoreCase)));
        }
    }
}
