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
    }
}
