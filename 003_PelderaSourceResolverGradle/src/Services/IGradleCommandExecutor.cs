using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Gradle.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Gradle.Services
{
    /// <summary>
    /// The Gradle commands: the install check, the Java version, the wrapper check and the
    /// dependencies report, parsed into rows.
    /// </summary>
    public interface IGradleCommandExecutor
    {
        Task<bool> IsGradleInstalled(string workingDirectory, bool useWrapper);

        Task<int> EvaluateJavaVersionInUse(string baseDirectory, string command);

        Func<string, Task<CommandResult>> CheckWrapperVersion(string workingDirectory, IDictionary<string, string> environmentVariables);

        Task<DependencyServiceResolutionResult<IGradleTextTreeRow>> RunGradleDependenciesCommand(string workingDirectory, string command, bool ignoreFailedDependencies, IDictionary<string, string> envVars);
    }
}
