/*
 * Runs Gradle-related commands through ICommandExecutor and interprets their results. It checks
 * whether gradle or the wrapper answers --version, reads the Java version from a java -version
 * command, and hands out a delegate that runs wrapper commands with given environment variables.
 * It also runs the dependencies task and parses the output into tree rows. The user context and
 * scan arguments are read once in the constructor and reused for every call. A failing dependency
 * run becomes a domain exception, and the proxy password is masked before the command is logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Gradle.Models;
using Peldera.SourceResolver.Infrastructure.PermissionsManagement;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Gradle.Services
{
    public sealed class GradleCommandExecutor : IGradleCommandExecutor
    {
        /// <summary>
        /// Group 1 captures the property key and \S+ its value, so MaskSecrets keeps the key and
        /// replaces only the value.
        /// </summary>
        private const string ProxyPasswordRegex = @"(-Dhttps\.proxyPassword=)\S+";

        private readonly ICommandExecutor _commandExecutor;
        private readonly IPermissionsManager _permissionsManager;
        private readonly IGradleTextTreeRow _gradleTextTreeRow;
        private readonly IExtendedLogger _logger;
        private readonly IUserContext _userContext;
        private readonly IScanArguments _scanArguments;

        public GradleCommandExecutor(
            ICommandExecutor commandExecutor,
            IPermissionsManager permissionsManager,
            IUserContextProvider userContextProvider,
            IScanArgumentsProvider scanArgumentsProvider,
            IGradleTextTreeRow gradleTextTreeRow,
            IExtendedLogger logger)
        {
            _commandExecutor = commandExecutor;
            _permissionsManager = permissionsManager;
            _gradleTextTreeRow = gradleTextTreeRow;
            _logger = logger;
            // Taken once here; each later call uses these same instances.
            _userContext = userContextProvider.GetUserContext();
            _scanArguments = scanArgumentsProvider.GetScanArguments();
        }
        public async Task<bool> IsGradleInstalled(string workingDirectory, bool useWrapper)
        {
            // A plain gradle command is tried first; the wrapper is checked only when that fails
            // and useWrapper is set.
            bool result = await _commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest(workingDirectory, "gradle --version"));
            if (result)
            {
                return true;
            }

            if (!useWrapper)
            {
                return false;
            }
            _logger.Debug("Checking if gradlew is available");
            string gradleExecutionModule = GradleUtils.GetGradleExecutionModule(useWrapper: true);
            // The wrapper script must be executable before it can run. Path.GetFileName keeps only
            // the file name, and the ?? gives Path.Combine an empty name when the module is null.
            await _permissionsManager.MakeFileExecutable(Path.Combine(workingDirectory, Path.GetFileName(gradleExecutionModule ?? string.Empty)), _userContext);
            return await _commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest(workingDirectory, $"{gradleExecutionModule} --version"));
        }

        public async Task<int> EvaluateJavaVersionInUse(string baseDirectory, string command)
        {
            CommandResult result = await _commandExecutor.ExecuteCommand(new CommandRequest(baseDirectory, command));
            // Any non-zero exit aborts with the process's stderr; the version is parsed only after
            // a successful run.
            if (result.ExitCode != 0)
            {
                throw new PrerequisiteException($"Could not evaluate the Java version: {result.Error}", ResolvingModuleType.Gradle);
            }
            return GradleUtils.ParseJavaVersion(result);
        }

        public Func<string, Task<CommandResult>> CheckWrapperVersion(string workingDirectory, IDictionary<string, string> environmentVariables)
        {
            // The lambda captures the directory and environment, so each prerequisite step can run
            // its own command text under the same settings.
            return (string cmd) =>
            {
                return _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, cmd, environmentVariables));
            };
        }

        public async Task<DependencyServiceResolutionResult<IGradleTextTreeRow>> RunGradleDependenciesCommand(
            string workingDirectory,
            string command,
            bool ignoreFailedDependencies,
            IDictionary<string, string> envVars)
        {
            // Trimming removes the trailing spaces left when GradleService interpolates empty
            // proxy or extra-argument parts.
            command = command.Trim();
            // Only the logged text is masked; the command that is executed still holds the real
            // password.
            _logger.Debug($"Running command: {MaskSecrets(command)}");
            CommandResult result = await _commandExecutor.ExecuteCommand(
                new CommandRequest(workingDirectory, command, envVars));

            if (result.ExitCode != 0)
            {
                // A non-zero exit never reaches the parser; ParseErrorResponse chooses the
                // exception type from stderr.
                throw ParseErrorResponse(result, workingDirectory, command);
            }

            try
            {
                return _gradleTextTreeRow.Parse(
                    result.Output,
                    ignoreFailedDependencies,
                    _scanArguments.GradleExcludedScopes,
                    _scanArguments.GradleIncludedScopes,
                    _scanArguments.GradleDevDependenciesScopes,
                    _scanArguments.GradlePluginDependenciesScopes);
            }
            catch (PrivateArtifactoryInaccessibleException packageManagerException)
            {
                // The command, its stderr and stdout, and the Gradle module type are attached to
                // the exception. throw; then rethrows it with its original stack trace.
                packageManagerException.Error = result.Error;
                packageManagerException.Command = command;
                packageManagerException.Output = result.Output;
                packageManagerException.ResolvingModuleType = ResolvingModuleType.Gradle;

                throw;
            }
        }

        private static string MaskSecrets(string command)
        {
            // For example, "-Dhttps.proxyPassword=p -q" becomes "-Dhttps.proxyPassword=*** -q".
            return Regex.Replace(command, ProxyPasswordRegex, "$1***");
        }

        private static PackageManagerException ParseErrorResponse(CommandResult result, string workingDirectory, string command)
        {
            // Either AndroidX message in stderr is reported as missing gradle.properties settings
            // with its own resolver status. Any other failure becomes a generic install failure
            // carrying the command, directory, stderr and stdout.
            if (result.Error.Contains("'android.useAndroidX' property is not enabled") || result.Error.Contains("androidx.annotation"))
            {
                return new PrerequisiteException(
                            "Missing android properties in file gradle.properties",
                            ResolvingModuleType.Gradle,
                            DependencyResolverStatus.GradleMissingMandatoryProperties);
            }

            return new InstallDependenciesFailureException(
                "Failed to resolve gradle dependencies",
                ResolvingModuleType.Gradle,
                $"{command} at {workingDirectory}",
                result.Error,
                result.Output);
        }
    }
}
