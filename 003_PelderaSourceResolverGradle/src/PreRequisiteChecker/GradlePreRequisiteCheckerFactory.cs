/*
 * Builds PreRequisite instances from a command, an executor delegate, a fail predicate and a
 * fallback, giving GradleService an injectable way to create the steps that
 * GradlePreRequisiteChecker runs.
 */
using System;
using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Gradle.GradleWrapperFallbacks;

namespace Peldera.SourceResolver.Gradle.PreRequisiteChecker
{
    public sealed class GradlePreRequisiteCheckerFactory : IGradlePreRequisiteCheckerFactory
    {
        public IPreRequisite Create(string command, Func<string, Task<CommandResult>> executeCommand, Func<CommandResult, bool> failCondition, IFallback fallback)
        {
            return new PreRequisite(command, executeCommand, failCondition, fallback);
        }
    }
}
