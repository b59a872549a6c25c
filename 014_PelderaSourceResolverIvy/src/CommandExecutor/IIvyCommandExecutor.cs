using System.Threading.Tasks;

namespace Peldera.SourceResolver.Ivy.CommandExecutor
{
    /// <summary>
    /// Runs Ant with Ivy: checks that Ant sees the Ivy tasks, and runs the report target that
    /// IvyFileUtils injects into the build file.
    /// </summary>
    public interface IIvyCommandExecutor
    {
        Task<bool> IsIvyAvailable();

        /// <summary>
        /// Blocks until Ant ends; throws when it fails.
        /// </summary>
        void GenerateReportFiles(string baseDirectory, string buildFileRelativePath);
    }
}
