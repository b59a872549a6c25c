/*
 * Declares the operation that builds a fallback Gradle project in a working directory for the
 * given modules.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.Gradle.Fallback
{
    public interface IGradleFallbackService
    {
        void GenerateFallbackProject(string workingDirectory, IEnumerable<string> modules);
    }
}
