/*
 * Runs the SwiftPM dependency listing for one manifest and returns the raw command result. It
 * first checks that the swift tool answers a version query. It then locates the manifest's
 * directory under the project path and builds optional proxy settings. Before running the command
 * in that directory, it confirms the manifest exists and creates any missing folders for the
 * targets the manifest declares. A missing tool or manifest raises PrerequisiteException, and a
 * non-zero exit raises InstallDependenciesFailureException.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.SwiftPm.Proxy;
using MoreLinq;

namespace Peldera.SourceResolver.SwiftPm.DependencyResolution
{
    public sealed class SwiftPmCommandExecutor : ISwiftPmCommandExecutor
    {
        private readonly IProjectContext _projectContext;
        private readonly ICommandExecutor _commandExecutor;
        private readonly ISwiftPmProxyBuilder _proxyBuilder;
        private readonly IExtendedLogger _logger;
        private readonly IFileSystem _file;
        /// <summary>
        /// Each pattern matches a quote followed by a target name that appears after a .target( or
        /// .testTarget( call and name:, with any whitespace or line breaks in between. The opening
        /// quote stays in the match, so .target(name: "Core") yields a match value of "Core with
        /// its leading quote.
        /// </summary>
        private const string TargetPattern = "(?<=.target\\(\\s*name:\\s*)\\\"([^\\\"]|\\\\.)+";
        private const string TargetTestPattern = "(?<=.testTarget\\(\\s*name:\\s*)\\\"([^\\\"]|\\\\.)+";
        private const string SwiftPmVersionCommand = "swift package --version";
        private const string SwiftPmDependencyTreeCommandFormat = "swift package show-dependencies --format json";
        private readonly Regex _regexTarget = new Regex(TargetPattern, RegexOptions.Multiline | RegexOptions.Compiled);
        private readonly Regex _regexTargetTest = new Regex(TargetTestPattern, RegexOptions.Multiline | RegexOptions.Compiled);

        public SwiftPmCommandExecutor(
            IProjectContextProvider projectContextProvider,
            ICommandExecutor commandExecutor,
            ISwiftPmProxyBuilder proxyBuilder,
            IExtendedLogger logger, 
            IFileSystem file)
        {
            _projectContext = projectContextProvider.GetProjectContext();
            _commandExecutor = commandExecutor;
            _proxyBuilder = proxyBuilder;
            _logger = logger;
            _file = file;
        }

        public Task<CommandResult> ExecuteDependencyResolutionCommand(
            IScanMetadataCollectionScope swiftScope,
            string manifestFileRelativePath)
        {
            return _logger.CaptureSpanAsync(nameof(SwiftPmCommandExecutor),
                () => DependencyResolution(swiftScope, manifestFileRelativePath));
        }

        /// <summary>
        /// This checks only whether the executor reports the version command as successful; the
        /// version text is never read.
        /// </summary>
        private Task<bool> SwiftIsInstalled() =>
            _commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest(SwiftPmVersionCommand));

        private async Task<CommandResult> DependencyResolution(
            IScanMetadataCollectionScope swiftScope,
            string manifestFileRelativePath)
        {
            if (!await SwiftIsInstalled())
            {
                throw new PrerequisiteException("Swift Package Manager is not available",
                    ResolvingModuleType.SwiftPm, DependencyResolverStatus.MissingEnvironmentVariables);
            }

            // With project path /repo and relative path app/Package.swift this gives /repo/app,
            // and a bare Package.swift gives the project path itself.
            var manifestFilePath = Path.Combine(_projectContext.ProjectPath,
                Path.GetDirectoryName(manifestFileRelativePath) ?? "");
            
            // This stays null when no proxies are configured; otherwise the builder's map, which
            // may be empty, goes with the command request.
            var swiftProxies = _projectContext.ScanArguments.Proxies.IsNullOrEmpty() ? null : _proxyBuilder.GetProxy(_projectContext.ScanArguments.Proxies);
            
            // This runs before the command, so a missing manifest fails as a prerequisite and
            // declared target folders exist when the command starts.
            CheckFolders(manifestFilePath, Path.GetFileName(manifestFileRelativePath));
            
            var commandResult = await _commandExecutor.ExecuteCommand(new CommandRequest(manifestFilePath,
                SwiftPmDependencyTreeCommandFormat, swiftProxies));

            if (commandResult.ExitCode != 0)
            {
                throw ParseBuildCommandError(commandResult.Output, commandResult.Error, swiftScope);
            }

            return commandResult;
        }

        private void CheckFolders(string tempDir, string manifestFile)
        {
            var pathfile = Path.Combine(tempDir, manifestFile);
            // The NoManifestFilesFound status makes the resolver return a not-available result
            // rather than a failed one.
            if (!_file.FileExists(pathfile))
            {
                throw new PrerequisiteException("The necessary manifest file does not exist: " + pathfile,
                    ResolvingModuleType.SwiftPm, DependencyResolverStatus.NoManifestFilesFound);
            }

            var fileText = _file.ReadFile(pathfile);

            // Regular targets are expected under Sources and test targets under Tests. TrimStart
            // strips the leading quote, and any line breaks, from the match before the name is
            // joined to its folder.
            _regexTarget.Matches(fileText).ForEach(x => CheckTargetFolder(Path.Combine(tempDir, "Sources"), x.Value.TrimStart('\n', '\r', '"')));
            _regexTargetTest.Matches(fileText).ForEach(x => CheckTargetFolder(Path.Combine(tempDir, "Tests"), x.Value.TrimStart('\n', '\r', '"')));
        }

        private void CheckTargetFolder(string baseFolder, string targetName)
        {
            // Both paths are made absolute so that .. segments are folded before comparison, and
            // the base gets a trailing separator so that /repo/SourcesX does not count as inside
            // /repo/Sources. For example, the target ../Other resolves to /repo/Other, fails the
            // prefix test and is only logged, so no folder is created.
            var basePath = Path.GetFullPath(baseFolder);
            var targetPath = Path.GetFullPath(Path.Combine(basePath, targetName));
            var basePrefix = Path.EndsInDirectorySeparator(basePath)
                ? basePath
                : basePath + Path.DirectorySeparatorChar;

            if (!targetPath.StartsWith(basePrefix, StringComparison.Ordinal))
            {
                _logger.Debug("Skipping target folder outside of " + baseFolder + ": " + targetName);
                return;
            }

            CheckFolderPremisses(targetPath);
        }

        private void CheckFolderPremisses(string pathFolder)
        {
            if (!_file.DirectoryExists(pathFolder))
            {
                _file.CreateDirectory(pathFolder);
            }
        }

        private static Exception ParseBuildCommandError(
            string processOutput,
            string processError,
            IScanMetadataCollectionScope swiftScope)
        {
            var failureMessage = $"Failed to run swift {SwiftPmDependencyTreeCommandFormat} command";
            swiftScope.AddDiagnosticStringValue("processOutput_Failure", "Dependency installation failure");
            return new InstallDependenciesFailureException(
                failureMessage,
                ResolvingModuleType.SwiftPm,
                SwiftPmDependencyTreeCommandFormat,
                processError,
                processOutput);
        }
    }
}
