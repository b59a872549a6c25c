/*
 * Declares rewriting the root and module build files of a working directory from a template.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.Gradle.Fallback.Templates
{
    public interface IFallbackTemplate
    {
        void ApplyTemplate(string workingDirectory, string fileContent, IEnumerable<string> modules);
    }
}
