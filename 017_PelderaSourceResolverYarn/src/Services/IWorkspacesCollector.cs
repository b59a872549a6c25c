/*
 * Maps workspace package.json paths to their contents, read from the root manifest text.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.Yarn.Services
{
    public interface IWorkspacesCollector
    {
        Dictionary<string, string> CollectWorkspacesFiles(string workingDirectory, string originalFileContent);
    }
}
