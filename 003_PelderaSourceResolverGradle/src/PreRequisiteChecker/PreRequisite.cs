/*
 * Immutable holder for one prerequisite step: the command text, the delegate that runs it, the
 * predicate that judges its CommandResult a failure, and the fallback applied before the next
 * step.
 */
using System;
using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Gradle.GradleWrapperFallbacks;

namespace Peldera.SourceResolver.Gradle.PreRequisiteChecker
{
    public sealed class PreRequisite : IPreRequisite
    {
        public string Command { get; }
        public Func<string, Task<CommandResult>> ExecuteCommand { get; }
        public Func<CommandResult, bool> FailCondition { get; }
        /// <summary>
        /// May be null; the checker then moves on without changing anything.
        /// </summary>
        public IFallback Fallback { get; }

        public PreRequisite(string command, Func<string, Task<CommandResult>> executeCommand, Func<CommandResult, bool> failCondition, IFallback fallback)
        {
            this.Command = command;
            this.ExecuteCommand = executeCommand;
            this.FailCondition = failCondition;
            this.Fallback = fallback;
        }
    }
}
