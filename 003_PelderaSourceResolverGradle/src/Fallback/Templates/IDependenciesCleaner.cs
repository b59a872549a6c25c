/*
 * Declares unbracing variable references and dropping dependency lines that use undefined
 * variables.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.Gradle.Fallback.Templates
{
    public interface IDependenciesCleaner
    {
        IEnumerable<string> RemoveDependenciesWithUndefinedVariables(IEnumerable<string> dependencies, IDictionary<string, string> variables);
        string CleanBrackets(string fileContent);
    }
}
