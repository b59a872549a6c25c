using System.Collections.Generic;

namespace Peldera.SourceResolver.Yarn.Services
{
    public interface IWorkspacesCollector
    {
        Dictionary<string, string> CollectWorkspacesFiles(string workingDirectory, string originalFileContent);
    }
}
