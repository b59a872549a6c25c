/*
 * Runs Yarn for a project's main install and reports whether Yarn is available. RunBuildCommand
 * picks either the full or the production-only install arguments and appends any extra Yarn
 * arguments from the scan arguments. It then runs yarn in the given directory. A non-zero exit
 * becomes a BuildDependenciesHierarchyException that carries the command, the error output and the
 * standard output.
 */
using System.Reflection.Metadata.Ecma335;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Yarn.Services
{
    public sealed class YarnService : IYarnService
    {
        public DependencyType DependencyType { get; } = DependencyType.Yarn;

        private readonly IScanArguments _scanArguments;
        private readonly ICommandExecutor _commandExecutor;

        private const string InstallCommandParameter = "install --ignore-scripts";
        private const string InstallCommandNoDevDependenciesParameter = "install --production --ignore-scripts";

        /// <summary>
        /// Static, so every instance logs through the same logger.
        /// </summary>
        private static IExtendedLogger Logger { get; } = LogManager.GetCurrentClassLogger();

        public YarnService(ICommandExecutor commandExecutor, IScanArgumentsProvider scanArgumentsProvider)
        {
            _commandExecutor = commandExecutor;
            _scanArguments = scanArgumentsProvider.GetScanArguments();
        }

        public Task<bool> IsInstalled()
        {
            // Runs yarn --version without a working directory, and a successful run is taken to
            // mean Yarn is installed.
            return _commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest("yarn --version"));
        }

        public async Task RunBuildCommand(string dirPath, bool ignoreDevDependencies = false)
        {
            _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Yarn, out var additionalArguments);
            // E.g. with ignoreDevDependencies set and no extra arguments, this is "install
            // --production --ignore-scripts " with a trailing space.
            var buildArgs = $"{(ignoreDevDependencies ? InstallCommandNoDevDependenciesParameter : InstallCommandParameter)} {additionalArguments}";
            var commandResult = await ExecuteYarnCommand(dirPath, buildArgs);
            if (commandResult.ExitCode != 0)
            {
                Logger.Warning("Failed to build project using yarn");
                // A failure stops the caller with an exception, whereas the package-by-package
                // fallback installs only log their failures.
                throw new BuildDependenciesHierarchyException("Failed build project using yarn",
                    ResolvingModuleType.Core, $"yarn {buildArgs}", commandResult.Error, commandResult.Output);
            }
        }

        private Task<CommandResult> ExecuteYarnCommand(string workingDirectory, string args)
        {
            var commandString = $"yarn {args}";
            Logger.Info($"Executing `{commandString}` in workingDirectory={workingDirectory}");
            var commandRequest = new CommandRequest(workingDirectory, commandString);
            return _commandExecutor.ExecuteCommand(commandRequest);
        }
    }
}
