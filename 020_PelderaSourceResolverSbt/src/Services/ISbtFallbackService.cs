/*
 * Contract for producing fallback file paths from an sbt command's output and removing them again
 * by folder.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.Sbt.Services
{
    public interface ISbtFallbackService
    {
        IEnumerable<string> GenerateFallbackFiles(string commandOutput);
        void RemoveFallbackFiles(IEnumerable<string> folders);
    }
}
