/*
 * Contract for extracting a project's archives and returning the folders created.
 */
namespace Peldera.SourceResolver.FolderAnalysis.FileExtract
{
    public interface ICompressedFileExtractor
    {
        ICollection<string> ExtractArchives(string projectPath);
    }
}
