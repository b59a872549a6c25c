using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;

namespace Peldera.SourceResolver.FolderAnalysis
{
    /// <summary>
    /// Produces metadata for every file selected in the current project folder.
    /// </summary>
    public interface IFolderAnalyzer
    {
        Task<ICollection<FileMetadata>> AnalyzeFolder(FolderAnalyzerParameters parameters);

        /// <summary>
        /// The metadata of the project's files, as AnalyzeFolder collects it.
        /// </summary>
        Task<IReadOnlyCollection<FileMetadata>> CollectFileMetadata(FolderAnalyzerParameters parameters);

        /// <summary>
        /// The paths, relative to the project, of the files that the patterns let through, without
        /// extracting archives or fingerprinting.
        /// </summary>
        Task<IEnumerable<string>> CollectFilesList(FolderAnalyzerParameters parameters);
    }
}
