using System;
using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Gradle.GradleWrapperFallbacks;

namespace Peldera.SourceResolver.Gradle.PreRequisiteChecker
{
    /// <summary>
    /// One step of GradlePreRequisiteChecker: the command, how to run it, when it failed and what
    /// to change before the next step.
    /// </summary>
    public interface IPreRequisite
    {
        string Command { get; }
        Func<string, Task<CommandResult>> ExecuteCommand { get; }
        Func<CommandResult, bool> FailCondition { get; }
        IFallback Fallback { get; }
    }
}
