/*
 * Creates one prerequisite step from its command, the function that runs it, the test that marks
 * its result failed, and its fallback.
 */
using System;
using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Gradle.GradleWrapperFallbacks;

namespace Peldera.SourceResolver.Gradle.PreRequisiteChecker
{
    public interface IGradlePreRequisiteCheckerFactory
    {
        IPreRequisite Create(string command, Func<string, Task<CommandResult>> executeCommand, Func<CommandResult, bool> failCondition, IFallback fallback);
    }
}
