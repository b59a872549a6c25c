/*
 * Runs lerna through the shared command executor: a version call checks the tool is available, and
 * bootstrap runs in a given directory with optional hoisting plus any extra npm scan arguments.
 * Scan arguments are fetched once in the constructor and reused for every bootstrap.
 */
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Npm.Services
{
    public sealed class LernaService : ILernaService
    {
        private const string LernaPath = "lerna";

        private readonly ICommandExecutor _commandExecutor;
        private readonly IScanArguments _scanArguments;

        public LernaService(ICommandExecutor commandExecutor, IScanArgumentsProvider scanArgumentsProvider)
        {
            _commandExecutor = commandExecutor;
            _scanArguments = scanArgumentsProvider.GetScanArguments();
        }

        public Task<bool> IsInstalled()
        {
            // True only when `lerna -v` succeeds; the version text is never returned.
            return _commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest($"{LernaPath} -v"));
        }

        public async Task RunBootstrapCommand(string workingDirectory, bool useHoistFlag)
        {
            // The lookup's result is ignored; with no npm entry additionalArguments stays null and
            // interpolates as empty, giving e.g. `lerna bootstrap --hoist ` with a trailing space.
            _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Npm, out var additionalArguments);

            var prefix = useHoistFlag ? $"{LernaPath} bootstrap --hoist" : $"{LernaPath} bootstrap";
            var installCommand = $"{prefix} {additionalArguments}";
            var installResult = await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, installCommand));

            // Exit code -1 is accepted alongside 0; any other code throws with the command, error
            // and output attached.
            if (installResult.ExitCode != 0 && installResult.ExitCode != -1)
                throw new InstallDependenciesFailureException(
                    "Could not bootstrap lerna project with command `" + installCommand + "`",
                    ResolvingModuleType.Npm, installCommand, installResult.Error, installResult.Output);
        }

        /// <summary>
        /// Npm, the same key used above to look up extra arguments.
        /// </summary>
        public DependencyType DependencyType => DependencyType.Npm;
    }
}
