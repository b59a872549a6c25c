/*
 * Runs an ordered chain of prerequisites: each executes its command, and the first whose fail
 * condition is false ends the check. Otherwise its fallback is applied and the next one is tried,
 * and a failure on the last one throws PrerequisiteException carrying that command, its error and
 * its output.
 */
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;

namespace Peldera.SourceResolver.Gradle.PreRequisiteChecker
{
    public sealed class GradlePreRequisiteChecker
    {
        private readonly IPreRequisite[] _preRequisites;

        public GradlePreRequisiteChecker(params IPreRequisite[] preRequisites)
        {
            _preRequisites = preRequisites;
        }

        public async System.Threading.Tasks.Task Check()
        {
            int index = 0;
            // With an empty array the loop never runs and Check returns without error.
            while (index < _preRequisites.Length)
            {
                IPreRequisite preRequisite = _preRequisites[index];
                var commandResult = await preRequisite.ExecuteCommand(preRequisite.Command);

                // The command failed and no more options are available. Throw PrerequisiteException
                if (preRequisite.FailCondition(commandResult) && index + 1 == _preRequisites.Length)
                {
                    throw new PrerequisiteException(
                        "Could not install the required gradle wrapper version",
                        ResolvingModuleType.Gradle,
                        preRequisite.Command,
                        commandResult.Error,
                        commandResult.Output);
                }

                // The command executed successfully, no need to continue.
                if (!preRequisite.FailCondition(commandResult))
                {
                    break;
                }

                // The fallback runs before the next prerequisite's command, so that attempt sees
                // any change it made; a null fallback is skipped.
                preRequisite.Fallback?.Apply();
                index++;
            }
        }
    }
}
