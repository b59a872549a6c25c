/*
 * Declares turning Gradle script text into a tree of named nodes.
 */
using Peldera.SourceResolver.Gradle.Fallback.Models;

namespace Peldera.SourceResolver.Gradle.Fallback.Parser
{
    public interface IGradleParserService
    {
        GradleNode Parse(string fileContent);
    }
}
