/*
 * Builds file metadata for the current project folder. AnalyzeFolderAsync first extracts archives
 * in place and registers the extracted folders in the project context for later deletion. It then
 * lists every file under the folder, including extracted ones, filters them with ShouldAnalyzeFile
 * and sends them to a dataflow block that runs AnalyzeFileAsync on up to eight files at once. Each
 * file yields its relative path, size and fingerprints, which are gathered in a thread-safe bag
 * and returned as an immutable list. CollectFilesList applies the same filter without extracting
 * or fingerprinting.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Threading.Tasks.Dataflow;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.FolderAnalysis.FileExtract;
using Peldera.SourceResolver.FolderAnalysis.FingerprintCollectors;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.Infrastructure.Utils;

namespace Peldera.SourceResolver.FolderAnalysis
{
    public sealed class FolderAnalyzer : IFolderAnalyzer
    {
        private readonly ICompressedFileExtractor _compressedFileExtractor;
        private readonly IFingerprintService _fingerprintService;
        private readonly IProjectContext _context;
        private readonly IExtendedLogger _logger;

        public FolderAnalyzer(ICompressedFileExtractor compressedFileExtractor,
                              IProjectContextProvider projectContextProvider, IFingerprintService fingerprintService, IExtendedLogger logger)
        {
            // The project context, and so the project path, is fetched once at construction.
            _context = projectContextProvider.GetProjectContext();
            _compressedFileExtractor = compressedFileExtractor;
            _fingerprintService = fingerprintService;
            _logger = logger;
        }

        public async Task<ICollection<FileMetadata>> AnalyzeFolder(FolderAnalyzerParameters parameters)
        {
            // The analysis runs inside a logger span named FolderAnalyzer.
            return await _logger.CaptureSpanAsync(nameof(FolderAnalyzer), () => AnalyzeFolderAsync(parameters));
        }

        /// <summary>
        /// Each call runs a full analysis, including extraction, rather than reusing earlier
        /// results.
        /// </summary>
        public async Task<IReadOnlyCollection<FileMetadata>> CollectFileMetadata(FolderAnalyzerParameters parameters) =>
            (await AnalyzeFolder(parameters)).ToImmutableList();

        public Task<IEnumerable<string>> CollectFilesList(FolderAnalyzerParameters parameters)
        {
            string projectPath = _context.ProjectPath;
            Ensure.DirectoryExists(projectPath);

            // Paths come back relative to the project folder, so /p/src/a.cs becomes src/a.cs.
            return Task.FromResult<IEnumerable<string>>(Directory.GetFiles(projectPath, "*.*", SearchOption.AllDirectories)
                                            .Where(s => ShouldAnalyzeFile(s, parameters))
                                            .Select(s => Path.GetRelativePath(projectPath, s))
                                            .ToList());
        }

        private async Task<ICollection<FileMetadata>> AnalyzeFolderAsync(
            FolderAnalyzerParameters parameters)
        {
            using IScanMetadataCollectionScope internalScope =
                _context.CreateNewNestedScope(nameof(FolderAnalyzer));

            string projectPath = _context.ProjectPath;

            Ensure.NotNullOrWhitespace(nameof(projectPath), projectPath);
            Ensure.DirectoryExists(projectPath);

            _logger.Info("Starting folder analysis", new { projectPath });

            var analyzedFiles = new ConcurrentBag<FileMetadata>();

            // The block is created before extraction but receives files only after the listing is
            // done.
            ActionBlock<string> fileAnalyzingBlock = CreateActionBlock(projectPath, analyzedFiles, parameters);

            // Extraction must come before listing so that archive contents are analyzed with the
            // rest of the project.
            ICollection<string> extractedFolders =
                _compressedFileExtractor.ExtractArchives(projectPath);

            var disposableFolders = new DisposableFolders(extractedFolders, _logger);

            // Both the add and the update factory return this same instance, so whichever one the
            // context uses, the key receives these folders; nothing is deleted in this method.
            _context.AddOrUpdateContextValue("DELETE_EXTRACTED_FOLDERS",
                                             () => disposableFolders,
                                             _ => disposableFolders);

            List<string> files = Directory.GetFiles(projectPath, "*.*", SearchOption.AllDirectories)
                                          .Where(s =>
                                                     ShouldAnalyzeFile(s, parameters))
                                          .ToList();

            _logger.Info($"Found a total of {files.Count} files to analyze");
            // With a bounded capacity of 1000, SendAsync waits while the block is full, so the
            // listing is fed in as files are processed.
            await files.ForEachAsync(async file => await fileAnalyzingBlock.SendAsync(file));

            // The bag is read only after this await, so the count and the result cover every file
            // the block processed.
            await fileAnalyzingBlock.CompleteAndWaitAsync();

            _logger.Info("Finished folder analysis", new { projectPath, analyzedFiles.Count });

            internalScope.AddDiagnosticNumericValue("analyzedFilesCount", analyzedFiles.Count);

            return analyzedFiles.ToImmutableList();
        }

        private async Task AnalyzeFileAsync(string fullFilePath, string scanPath,
                                            ConcurrentBag<FileMetadata> outputBag, FolderAnalyzerParameters parameters)
        {
            _logger.Debug("Analyzing file " + fullFilePath);
            string relativePath = Path.GetRelativePath(scanPath, fullFilePath);

            var fileInfo = new FileInfo(fullFilePath);
            long fileSize = fileInfo.Length;

            // IsFingerprint is false for files that UserExcludePattern matches; such files reach
            // this point only through IncludePattern, and they are still fingerprinted.
            var fileMetadata = new FileMetadata(relativePath,
                                                fileSize,
                                                await _fingerprintService.CollectFingerprintsAsync(
                                                 fullFilePath))
            {
                IsFingerprint = !parameters.UserExcludePattern.IsMatchingAnyPattern(fullFilePath)
            };

            outputBag.Add(fileMetadata);
        }

        private bool ShouldAnalyzeFile(string fullPath, FolderAnalyzerParameters folderAnalyzerParameters)
        {
            // The order of these checks sets precedence: ExcludePattern beats everything,
            // IncludePattern beats UserExcludePattern, and UserExcludePattern decides the rest. A
            // file matching both IncludePattern and UserExcludePattern is analyzed and marked with
            // IsFingerprint false.
            if (folderAnalyzerParameters.ExcludePattern.IsMatchingAnyPattern(fullPath))
            {
                _logger.Debug("FolderAnalyzer excluded " + fullPath + " by const exclude patterns");

                return false;
            }

            if (folderAnalyzerParameters.IncludePattern.IsMatchingAnyPattern(fullPath))
            {
                _logger.Debug("FolderAnalyzer included " + fullPath + " by const include patterns");

                return true;
            }

            if (!folderAnalyzerParameters.UserExcludePattern.IsMatchingAnyPattern(fullPath))
            {
                _logger.Debug("FolderAnalyzer included " + fullPath +
                              " by un matching user excluded patterns");

                return true;
            }

            _logger.Debug("FolderAnalyzer excluded " + fullPath + " by user excluded patterns");

            return false;
        }

        private ActionBlock<string> CreateActionBlock(string scanPath, ConcurrentBag<FileMetadata> outputBag,
                                                      FolderAnalyzerParameters parameters)
        {
            // Up to eight files run at once, which is why results go to a ConcurrentBag; an
            // exception from one file faults the block, which then declines further files and
            // fails the completion await.
            return new ActionBlock<string>(async path => await AnalyzeFileAsync(path, scanPath, outputBag, parameters),
                                           new ExecutionDataflowBlockOptions
                                           {
                                               BoundedCapacity = 1000,
                                               MaxDegreeOfParallelism = 8
                                           });
        }
    }
}
