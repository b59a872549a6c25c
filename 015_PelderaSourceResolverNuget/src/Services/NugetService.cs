/*
 * Resolves a project's NuGet dependencies by running a restore that writes a lock file to a
 * temporary path and then deserializing that file. ResolveDependencies first runs dotnet restore
 * and retries with the nuget CLI when that fails or prints nothing and the CLI is present. When
 * partial results are enabled and a config file was given, it reruns dotnet restore with that
 * config renamed away and marks the result Partial. A missing or empty lock file, or a failing
 * exit code, becomes an exception from ParseDotnetRestoreCommandError, unless the output says
 * there was nothing to restore. Whether the nuget CLI exists is checked once per instance and
 * cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.Nuget.Models;
using Peldera.SourceResolver.Nuget.Proxy;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Services;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Nuget.Services
{
    public sealed class NugetService : INugetService
    {
        private readonly IFileSystem _fileSystem;
        private readonly IUserContext _userContext;
        private readonly IScanArguments _scanArguments;
        /// <summary>
        /// Read once at construction; it decides both whether the config-less fallback runs and
        /// whether a non-zero exit code is fatal.
        /// </summary>
        private readonly bool _shouldResolvePartialResults;
        private readonly ICommandExecutor _commandExecutor;
        private readonly INugetProxyBuilder _proxyBuilder;
        private readonly IExtendedLogger _logger;
        /// <summary>
        /// Group 1 lazily captures the source name between 'source ' and the next '. ['.
        /// </summary>
        private const string PrivateArtifactoryErrorRegex =
            @"Unable to load the service index for source (.*?)\. \[";
        /// <summary>
        /// Either of these texts in the restore output means the project has no packages, which
        /// ResolveDependencies reports as no result instead of an error.
        /// </summary>
        private const string NoPackagesRestoreOutput =
            "Nothing to do. None of the projects specified contain packages to restore.";
        private const string NoPackagesNugetRestoreOutput =
            "Nothing to do. This project does not specify any packages for NuGet to restore.";
        
        private const string NugetRestoreCommand = "nuget restore";
        private const string NugetCheckCommand = "nuget";
        /// <summary>
        /// Null until CheckNugetCliExists first probes the nuget command; that answer is then
        /// reused for every later call on this instance.
        /// </summary>
        private bool? _isNugetPresent;

        public NugetService(ICommandExecutor commandExecutor, IUserContextProvider userContextProvider,
            IScanArgumentsProvider scanArgumentsProvider, IFileSystem fileSystem, INugetProxyBuilder proxyBuilder
        , IExtendedLogger logger)
        {
            _fileSystem = fileSystem;
            _userContext = userContextProvider.GetUserContext();
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _commandExecutor = commandExecutor;
            _shouldResolvePartialResults = _scanArguments.ShouldResolvePartialResults;
            _proxyBuilder = proxyBuilder;
            _logger = logger;
        }

        public async Task<Maybe<ProjectLockFile>> ResolveDependencies(
            string fullFilePath, IScanMetadataCollectionScope scope, string nugetConfigPath = null)
        {
            scope.AddDiagnosticStringValue("nugetService", nameof(NugetService));
            using IScanMetadataCollectionScope nugetServiceScope = scope.StartNewScope(nameof(NugetService));
            // A fresh temp path per call receives the lock file; the finally block deletes it on
            // success, on early return and on exception.
            var lockFilePath = _userContext.GetTempFilePath();
            try
            {
                var workingDirectory = Path.GetDirectoryName(fullFilePath);
                var environmentVariables = _proxyBuilder.GetProxy(_scanArguments.Proxies) as Dictionary<string, string>;
                var installCommand = GetInstallCommand(fullFilePath, lockFilePath, nugetConfigPath);

                var commandOutput = await ExecuteResolveCommand(workingDirectory, installCommand, environmentVariables);
                
                var dependencyResolverStatus = DependencyResolverStatus.Ok;

                // The retry replaces commandOutput, so all later checks, including the error
                // message, use the nuget CLI's result rather than dotnet's.
                if (await ShouldResolveNuget(workingDirectory, commandOutput))
                {
                    _logger.Info("Resolving with dotnet didn't succeed, trying through Nuget CLI");
                    // The CLI retry passes the same config path, so it restores with the same
                    // feed configuration.
                    installCommand = GetNugetInstallCommand(fullFilePath, lockFilePath, nugetConfigPath);
                    commandOutput = await ExecuteResolveCommand(workingDirectory, installCommand, environmentVariables);
                }

                // Runs only when a config path was given, partial results are enabled and the last
                // restore failed; the rerun uses dotnet restore without --configfile, and its
                // result replaces commandOutput.
                if (ShouldResolvePartialResults(nugetConfigPath, commandOutput.ExitCode))
                {
                    _logger.Info("Working with partial results logic");
                    dependencyResolverStatus = DependencyResolverStatus.Partial;
                    installCommand = GetInstallCommand(fullFilePath, lockFilePath, null);
                    commandOutput = await RunFallbackCommand(workingDirectory, nugetConfigPath, installCommand);
                }

                // Starts true and, only when the lock file exists, is overwritten inside the
                // condition below with whether that file is empty; so it is false only for an
                // existing non-empty file.
                var lockFileSuccess = true;

                var lockFileExists = LockFileExists(lockFilePath);

                // Fails when there is no lock file, when it is empty, or when the exit code is
                // non-zero and partial results are off; with partial results on, a failing exit
                // code is accepted as long as a non-empty lock file was written.
                if (!lockFileExists || (lockFileSuccess = LockFileIsEmpty(lockFilePath)) ||
                    ErrorCodeAndShouldNotResolvePartialResults(commandOutput.ExitCode))
                {
                    // A nothing-to-restore message from either tool takes priority over every
                    // failure reason and yields None.
                    if (commandOutput.Output.Contains(NoPackagesRestoreOutput) ||
                        commandOutput.Output.Contains(NoPackagesNugetRestoreOutput))
                    {
                        return Maybe<ProjectLockFile>.None;
                    }

                    // The specific message applies only to an existing but empty lock file;
                    // otherwise null lets ParseDotnetRestoreCommandError choose its default.
                    var message = lockFileExists && lockFileSuccess ? "Unable to resolve, no dependencies provided by nuget" : null;
                    
                    throw ParseDotnetRestoreCommandError(nugetServiceScope, commandOutput, installCommand, message);
                }

                var resolvedResult = Maybe<ProjectLockFile>.Set(
                    JsonConvert.DeserializeObject<ProjectLockFile>(await _fileSystem.ReadFileAsync(lockFilePath)));
                
                resolvedResult.Value.DependencyResolverStatus = dependencyResolverStatus;
                
                return resolvedResult;
            }
            finally
            {
                _fileSystem.DeleteFile(lockFilePath);
            }
        }

        /// <summary>
        /// True when dotnet restore failed, or exited 0 while printing nothing on either stream,
        /// and the nuget CLI answers; the &amp;&amp; keeps the CLI probe from running when the
        /// first part is false.
        /// </summary>
        private async Task<bool> ShouldResolveNuget(string workingDirectory,CommandResult commandOutput)
        {
            return (commandOutput.ExitCode != 0 || 
                    (commandOutput.Error.Length == 0 && commandOutput.Output.Length == 0 && commandOutput.ExitCode == 0)) 
            && await CheckNugetCliExists(workingDirectory);
        }
        
        private async Task<bool> CheckNugetCliExists(string workingDirectory)
        {
            // The ?. yields null if the executor returns no result, which compares unequal to 0
            // and caches false.
            var nugetExistExecutionResult = _isNugetPresent ?? (_isNugetPresent = (await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, NugetCheckCommand)))?.ExitCode == 0);

            return nugetExistExecutionResult.Value;
        }

        private Task<CommandResult> ExecuteResolveCommand(string workingDirectory
            , string installCommand
            , IDictionary<string, string> environmentVariables)
        {
            // Environment variables from the proxy builder are attached only when proxies are
            // configured; otherwise the request carries none.
            return !_scanArguments.Proxies.IsNullOrEmpty()
                ? _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, installCommand,
                    environmentVariables))
                : _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, installCommand));
        }

        private string GetNugetInstallCommand(string fullFilePath, string lockFilePath, string nugetConfigPath)
        {
            // When no extra arguments exist for NuGet, additionalArgs is null and interpolates as
            // empty, and Trim drops the trailing space left behind.
            _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Nuget, out var additionalArgs);
            return $"{GenerateNugetRestoreCommand(fullFilePath, lockFilePath, nugetConfigPath)} {additionalArgs}".Trim();
        }
        
        private string GetInstallCommand(string fullFilePath, string lockFilePath, string nugetConfigPath)
        {
            _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Nuget, out var additionalArgs);
            return $"{GenerateDotnetRestoreCommand(fullFilePath, lockFilePath, nugetConfigPath)} {additionalArgs}".Trim();
        }

        private string GenerateNugetRestoreCommand(string fullFilePath, string lockFilePath, string nugetConfigPath = null)
        {
            // -ConfigFile is added only for a non-empty path; the file to restore always comes
            // last, after the lock file options.
            StringBuilder restoreDependenciesCommandBuilder = new StringBuilder(NugetRestoreCommand);
            if (!string.IsNullOrEmpty(nugetConfigPath))
            {
                restoreDependenciesCommandBuilder.Append($" -ConfigFile {PathUtil.SanitizeFilePath(nugetConfigPath)}");
            }
            
            restoreDependenciesCommandBuilder.Append(" -Force -NonInteractive -ForceEnglishOutput -ForceEvaluate");
            // -UseLockFile with -LockFilePath makes the CLI write the lock file to the temp path
            // that ResolveDependencies reads afterwards.
            restoreDependenciesCommandBuilder.Append($" -UseLockFile -LockFilePath {PathUtil.SanitizeFilePath(lockFilePath)}");
            restoreDependenciesCommandBuilder.Append($" {PathUtil.SanitizeFilePath(fullFilePath)}");
            
            return restoreDependenciesCommandBuilder.ToString();
        }

        private static string GenerateDotnetRestoreCommand(string fullFilePath, string lockFilePath, string nugetConfigPath = null)
        {
            var restoreDependenciesCommandBuilder = string.Empty;
            if (!string.IsNullOrEmpty(nugetConfigPath))
            {
                restoreDependenciesCommandBuilder += $"--configfile {PathUtil.SanitizeFilePath(nugetConfigPath)} ";
            }
            // E.g. config C, lock L and project P give 'dotnet restore --configfile C
            // --ignore-failed-sources --no-dependencies --force-evaluate --use-lock-file
            // --lock-file-path L P', with each path passed through PathUtil.SanitizeFilePath.
            restoreDependenciesCommandBuilder += $"--ignore-failed-sources --no-dependencies --force-evaluate --use-lock-file --lock-file-path {PathUtil.SanitizeFilePath(lockFilePath)} {PathUtil.SanitizeFilePath(fullFilePath)}";
            return $"dotnet restore {restoreDependenciesCommandBuilder}";
        }

        private async Task<CommandResult> RunFallbackCommand(string workingDirectory, string nugetConfigPath,
            string installCommand)
        {
            // The config is renamed to 'tmpFile' in its own directory for the run; with no
            // directory part the name is just 'tmpFile'.
            var dir = Path.GetDirectoryName(nugetConfigPath) ?? string.Empty;
            var tempNugetConfigName = Path.Combine(dir, "tmpFile");
            try
            {
                // The command runs without proxy variables; the finally block renames the file
                // back even when the command throws.
                _fileSystem.MoveFile(nugetConfigPath, tempNugetConfigName);
                return await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, installCommand));
            }
            finally
            {
                _fileSystem.MoveFile(tempNugetConfigName, nugetConfigPath);
            }
        }
        
        private static Exception ParseDotnetRestoreCommandError(IScanMetadataCollectionScope scope, CommandResult processOutput, string restoreCommand, string message = null)
        {
            // Regex.Match finds only the first occurrence, so at most one inaccessible source is
            // named in the message.
            var privateArtifactoryError = Regex.Match(processOutput.Output, PrivateArtifactoryErrorRegex);

            message ??= "Failed to create package lock file";

            if (string.IsNullOrEmpty(processOutput.Error) && string.IsNullOrEmpty(processOutput.Output) && processOutput.ExitCode == 0)
            {
                message = "Empty packages.lock file";
            }
            else if (processOutput.Output.Contains("tools must be installed to build"))
            {
                message = "External build tools are required to resolve dependencies";
            }

            // Without a matching source the failure is a general install failure; with one it
            // becomes PrivateArtifactoryInaccessibleException, and each records a different
            // diagnostic key.
            if (!privateArtifactoryError.Success)
            {
                scope.AddDiagnosticStringValue("processOutput_Failure", "Install failure");
                
                return new InstallDependenciesFailureException(
                    message,
                    ResolvingModuleType.NugetService,
                    restoreCommand,
                    processOutput.Error,
                    processOutput.Output);
            }

            var artifactories = privateArtifactoryError.Groups[1].Captures
                .Select(x => $"Can't access artifactory: {x.Value}.");

            scope.AddDiagnosticStringValue("privateRepository_Failure", "Private repositories");
            
            return new PrivateArtifactoryInaccessibleException(
                $"{message} {Environment.NewLine} {string.Join(Environment.NewLine, artifactories)}",
                ResolvingModuleType.NugetService,
                restoreCommand,
                processOutput.Error,
                processOutput.Output);
        }

        #region IDependancyService

        public DependencyType DependencyType => DependencyType.Nuget;
        
        /// <summary>
        /// Probes dotnet --version with no working directory; success means the dotnet CLI can be
        /// run.
        /// </summary>
        public Task<bool> IsInstalled() => _commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest("dotnet --version"));

        private Task<bool> IsNugetInstalled() => _commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest(NugetCheckCommand));

        /// <summary>
        /// True only when both probes fail; the nuget probe runs only after the dotnet probe fails,
        /// and neither result is cached.
        /// </summary>
        public async Task<bool> IsUnableToResolveThroughCli() => !await IsInstalled() && !await IsNugetInstalled();

        #endregion

        private bool LockFileExists(string lockFilePath) => _fileSystem.FileExists(lockFilePath);

        private bool LockFileIsEmpty(string lockFilePath) => _fileSystem.FileSize(lockFilePath) == 0;

        /// <summary>
        /// Complements ShouldResolvePartialResults: a non-zero exit is fatal only when partial
        /// results are off.
        /// </summary>
        private bool ErrorCodeAndShouldNotResolvePartialResults(int exitCode) =>
            !_shouldResolvePartialResults && exitCode != 0;

        /// <summary>
        /// Also requires a config path, since RunFallbackCommand renames that file during the
        /// rerun.
        /// </summary>
        private bool ShouldResolvePartialResults(string nugetConfigPath, int exitCode) =>
            nugetConfigPath != null && _shouldResolvePartialResults && exitCode != 0;
    }
}
