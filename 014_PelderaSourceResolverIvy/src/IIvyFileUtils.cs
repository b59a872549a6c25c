using Peldera.SourceResolver.Infrastructure.Utils;

namespace Peldera.SourceResolver.Ivy
{
    /// <summary>
    /// Edits and restores the Ant build file and prepares the folder Ivy writes its reports into.
    /// </summary>
    public interface IIvyFileUtils
    {
        string GetBuildFileOriginalContent(string workingDirectory, string buildFileRelativeFilePath);

        void RestoreBuildFile(string baseDirectory, string buildFileRelativePath, string originalContent);

        /// <summary>
        /// Adds the report target, for the configurations of the ivy.xml, to the build file.
        /// </summary>
        void PrepareBuildFile(string workingDirectory, string buildFileRelativeFilePath, string manifestFileRelativeFilePath);

        DisposableFolder CreateIvyReportsDisposableFolder(string ivyReportsFolderDir);
    }
}
