/*
 * Runs the bower and npm command lines that the Bower service needs through ICommandExecutor, and
 * turns failed runs into package-manager exceptions. IsInstalled checks that bower --version
 * succeeds. CheckBowerDependencyTreeIsInstalled checks that bower-dependency-tree is installed
 * globally under npm. GetDependencyTree runs that tool with error-level logging in a given folder.
 * A non-zero exit from the tree command is classified by ParseResolveDependencyTreeCommandError,
 * which separates unreachable URL sources from other failures.
 */
using System;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Peldera.SourceResolver.CommandExecution;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Bower.Services
{
    public class BowerCommandExecutor : IBowerCommandExecutor
    {
        private readonly ICommandExecutor _commandExecutor;
        private readonly IExtendedLogger _logger;

        /// <summary>
        /// The {0} slot takes a package name, giving for example npm list -g bower-dependency-tree.
        /// </summary>
        private const string BowerIsDependencyInstalledCommand = "npm list -g {0}";
        private const string BowerVersionCommand = "bower --version";
        private const string BowerDependencyTreeRunCommand = "bower-dependency-tree -l error";
        /// <summary>
        /// This text is used as a regex pattern. It holds no metacharacters, so it matches as a
        /// plain substring of the error output.
        /// </summary>
        private const string BowerPrivateArtifactoryRegexError = "URL sources can't resolve targets";

        public BowerCommandExecutor(ICommandExecutor commandExecutor, IExtendedLogger logger)
        {
            _commandExecutor = commandExecutor;
            _logger = logger;
        }

        public Task<bool> IsInstalled()
        {
            var commandRequest = new CommandRequest(BowerVersionCommand);

            return _commandExecutor.IsCommandSuccessfullyExecuted(commandRequest);
        }

        public async Task<CommandResult> GetDependencyTree(string workingDirectory, string bowerAdditionalParameters)
        {
            // Extra parameters are appended after a single space. With empty parameters, the
            // command simply ends in a space.
            var command = BowerDependencyTreeRunCommand + " " + bowerAdditionalParameters;
            var processOutput = await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, command));
            if (processOutput.ExitCode != 0)
            {
                // The exception is built by the parser and thrown here, so a failed run never
                // returns a CommandResult.
                throw ParseResolveDependencyTreeCommandError(processOutput);
            }

            return processOutput;
        }

        /// <summary>
        /// The exit code is not checked, so the caller must inspect the returned result. For
        /// example, jquery and 3.1.0 with no extra parameters give bower-dependency-tree -l error
        /// jquery#3.1.0 followed by a trailing space.
        /// </summary>
        public Task<CommandResult> GetDependencyTreeForDependency(string workingDirectory, string dependency, string version, string bowerAdditionalParameters)
        {
            var command = "bower-dependency-tree -l error " + dependency + "#" + version + string.Empty + " " + bowerAdditionalParameters;
            _logger.Info("Executing: " + command);
            return _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, command));
        }

        public async Task CheckBowerDependencyTreeIsInstalled(string workingDirectory)
        {
            var command = string.Format(BowerIsDependencyInstalledCommand, "bower-dependency-tree");

            // This uses the output-file variant of the executor, unlike the tree commands. A
            // non-zero exit is reported as an install failure.
            var processOutput = await _commandExecutor.ExecuteCommandAndReadOutputFile(new CommandRequest(workingDirectory, command));
            if (processOutput.ExitCode != 0)
            {
                throw new InstallDependenciesFailureException("Failed to install bower dependency tree", ResolvingModuleType.JavaScript, command, processOutput.Error, processOutput.Output);
            }
        }

        /// <summary>
        /// Runs without a working directory and returns the raw result whatever the exit code.
        /// </summary>
        public Task<CommandResult> IsResolverInstalled(string resolver)
        {
            var command = string.Format(BowerIsDependencyInstalledCommand, resolver);

            return _commandExecutor.ExecuteCommandAndReadOutputFile(new CommandRequest(command));
        }

        /// <summary>
        /// Returns the exception rather than throwing it. Both kinds report the base tree command,
        /// without the appended parameters. The initializer also sets Command, Error and Output on
        /// the artifactory exception.
        /// </summary>
        private static Exception ParseResolveDependencyTreeCommandError(CommandResult processOutput)
        {
            var privateBowerArtifatoryAccessDeniedMatch = Regex.Match(processOutput.Error, BowerPrivateArtifactoryRegexError);
            if (!privateBowerArtifatoryAccessDeniedMatch.Success)
            {
                return new InstallDependenciesFailureException("Failed to resolve bower dependencies", ResolvingModuleType.JavaScript, BowerDependencyTreeRunCommand, processOutput.Error, processOutput.Output);
            }

            return new PrivateArtifactoryInaccessibleException(
                "Failed to resolve bower dependencies - URL sources can't resolve targets", 
                ResolvingModuleType.JavaScript, 
                BowerDependencyTreeRunCommand, 
                processOutput.Error, 
                processOutput.Output)
            {
                Command = BowerDependencyTreeRunCommand,
                Error = processOutput.Error,
                Output = processOutput.Output
            };
        }
    }
}
