/*
 * Resolves composer dependencies in the same steps as ComposerService, but runs a given script
 * file instead of the composer command and accepts partial installs. The constructor clones the
 * injected service and points the clone at the script, so IsInstalled, DependencyType and
 * RemoveBomEncode go through that clone while install and show commands are run here directly. An
 * install failure is tolerated when the vendor directory has at least one subdirectory; when
 * stderr reports an outdated lock file, an update runs first and the same check applies. Each
 * Generate method installs and then parses composer show output, and ResolveDependencies hands
 * every top-level tree node to the dependencies provider.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Composer.Models;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Composer.Services
{
    public sealed class ComposerPartialResultFallbackService : IComposerService
    {
        /// <summary>
        /// A delegate signature that takes only the script path and returns a new instance for it.
        /// </summary>
        public delegate ComposerPartialResultFallbackService Factory(string composerPath);

        private static readonly IExtendedLogger Logger = Peldera.Logging.Logger.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Snapshot taken once in the constructor; the extra composer arguments are read from it on
        /// every install.
        /// </summary>
        private readonly IScanArguments _scanArguments;
        private readonly IJsonFileParser _jsonFileParser;
        private readonly ICommandExecutor _commandExecutor;
        private readonly IComposerDependenciesProvider _composerDependenciesProvider;
        /// <summary>
        /// A private clone of the injected service, so giving it the script path leaves the
        /// injected instance unchanged.
        /// </summary>
        private readonly IComposerService _composerService;
        private readonly string _scriptPath;

        // Command parts
        private const string ComposerCommandToInstallAll = "install --no-scripts --ignore-platform-reqs -n";
        private const string ComposerCommandToInstallNoDev = "install --no-dev --no-scripts --ignore-platform-reqs -n";
        /// <summary>
        /// Update commands run only after an install fails with the outdated-lock message; composer
        /// update resolves versions from composer.json again instead of taking them from the lock
        /// file.
        /// </summary>
        private const string ComposerCommandToUpdateAll = "update --no-scripts --ignore-platform-reqs -n";
        private const string ComposerCommandToUpdateNoDev = "update --no-dev --no-scripts --ignore-platform-reqs -n";
        private const string ComposerCommandToListDependenciesTree = "show --tree --format json";
        private const string ComposerCommandToListDependencies = "show --format json";

        // Errors
        private const string PrivateArtifactoryError = @"\[RuntimeException][^-]*--mirror ['""](.*?)['""] ['""]";
        /// <summary>
        /// Used as a regular expression on stderr, so its dots match any character and the sentence
        /// may appear anywhere in the error text.
        /// </summary>
        private const string LockFileOutdatedError = @"The lock file is not up to date with the latest changes in composer.json. You may be getting outdated dependencies.";

        public ComposerPartialResultFallbackService(IJsonFileParser jsonParser, ICommandExecutor commandExecutor,
            IScanArgumentsProvider scanArgumentsProvider, IComposerService composerService, string composerPath, IComposerDependenciesProvider composerDependenciesProvider
        )
        {
            _jsonFileParser = jsonParser;
            _commandExecutor = commandExecutor;

            _scanArguments = scanArgumentsProvider.GetScanArguments();

            // Throws before any other field is set when the script file does not exist.
            if (!File.Exists(composerPath)) throw new FileNotFoundException("cx-composer-cli script not found");

            _composerService = composerService.Clone();
            _scriptPath = composerPath;
            // _scriptPath must be assigned first because the ComposerPath getter returns it;
            // afterwards every command the clone runs, such as its --version check, goes through
            // the script.
            _composerService.ComposerPath = ComposerPath;

            _composerDependenciesProvider = composerDependenciesProvider;
        }

        /// <summary>
        /// Taken from the clone, so it matches whatever the wrapped service reports.
        /// </summary>
        public DependencyType DependencyType => _composerService.DependencyType;

        public async Task<bool> IsInstalled()
        {
            // True only when the clone's `<script> --version` check succeeds and the script file
            // exists; && skips the file check when the first part is false.
            return await _composerService.IsInstalled() && File.Exists(_scriptPath);
        }

        public string ComposerPath
        {
            get => _scriptPath;
            // The path is fixed at construction; any assignment throws NotSupportedException.
            set => throw new NotSupportedException();
        }

        public IComposerService Clone()
        {
            // This wrapper cannot be cloned; only the inner service supports Clone.
            throw new NotSupportedException();
        }

        public async Task ResolveDependencies(
            IDependencyResolutionService dependencyResolutionService,
            string fullFilePath
        )
        {
            // Path.GetDirectoryName returns null for a root path; the empty fallback makes the
            // manifest path relative to the current directory.
            var projectDirectory = Path.GetDirectoryName(fullFilePath) ?? string.Empty;
            var composerJsonPath = Path.Combine(projectDirectory, Constants.ManifestFileName);
            // Goes through the clone and runs before any composer command, so composer reads the
            // trimmed manifest.
            RemoveBomEncode(composerJsonPath);

            // Three install-then-show rounds run in this order: full install for the tree, full
            // install for the flat list, then the --no-dev install, so the production list is read
            // right after dev packages are left out.
            var composerDependencyTree = await GenerateDependencyTree(projectDirectory);
            var composerAllList = await GenerateAllDependencyList(projectDirectory);
            var composerProductionList = await GenerateProductionDependencyList(projectDirectory);
            // One map shared by every ResolveDependency call below.
            var extractedDependencies = new Dictionary<ResolvedDependencyId, ResolvedDependencyV2>();

            // An empty or unparsable tree output leaves this loop with nothing to visit, so the
            // method completes without reporting anything.
            foreach (var dependency in composerDependencyTree.Dependencies)
                _composerDependenciesProvider.ResolveDependency(dependency, composerAllList, composerProductionList,
                    dependencyResolutionService, extractedDependencies);
        }

        public async Task<ComposerTreeResult> GenerateDependencyTree(string projectDirectory)
        {
            Ensure.NotNullOrWhitespace(nameof(projectDirectory), projectDirectory);

            // A tolerated install failure still continues to the show command, which then yields a
            // partial tree.
            await InstallDependencies(projectDirectory, ComposerCommandToInstallAll, ComposerCommandToUpdateAll);
            return await GetDependenciesTree(projectDirectory, ComposerCommandToInstallAll);
        }

        public async Task<ComposerListResult> GenerateAllDependencyList(string projectDirectory)
        {
            Ensure.NotNullOrWhitespace(nameof(projectDirectory), projectDirectory);

            await InstallDependencies(projectDirectory, ComposerCommandToInstallAll, ComposerCommandToUpdateAll);
            // commandUsed only names the install command in the log when show returns no JSON
            // object.
            return await GetDependenciesList(projectDirectory, ComposerCommandToInstallAll);
        }

        public async Task<ComposerListResult> GenerateProductionDependencyList(string projectDirectory)
        {
            Ensure.NotNullOrWhitespace(nameof(projectDirectory), projectDirectory);

            // The --no-dev pair, so the update taken on an outdated lock also leaves dev packages
            // out.
            await InstallDependencies(projectDirectory, ComposerCommandToInstallNoDev, ComposerCommandToUpdateNoDev);
            return await GetDependenciesList(projectDirectory, ComposerCommandToInstallNoDev);
        }

        public void RemoveBomEncode(string composerJsonPath)
        {
            _composerService.RemoveBomEncode(composerJsonPath);
        }

        /// <summary>
        /// Run composer install to get all dependencies in composer.lock file.
        /// </summary>
        /// <param name="dirPath"></param>
        /// <param name="commandToInstall"></param>
        /// <param name="commandToUpdate"></param>
        private async Task InstallDependencies(string dirPath, string commandToInstall, string commandToUpdate)
        {
            // TryGetValue leaves the value null when no composer arguments are configured; Trim
            // then removes the trailing space, e.g. "install ... -n " becomes "install ... -n".
            _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Composer, out var composerAdditionalParameters);
            var installCommand = $"{commandToInstall} {composerAdditionalParameters}".Trim();

            var processOutput = await ExecuteComposerCommand(dirPath, installCommand);

            // A non-zero exit has three outcomes: the outdated-lock message leads to an update;
            // otherwise the method returns quietly when vendor has a subdirectory and throws when
            // it has none.
            if (processOutput.ExitCode != 0)
            {
                if (Regex.Match(processOutput.Error, LockFileOutdatedError).Success)
                {
                    // Appends the same additional arguments as the install command.
                    var composerUpdateCommand = $"{commandToUpdate} {composerAdditionalParameters}";
                    processOutput = await ExecuteComposerCommand(dirPath, composerUpdateCommand);

                    // A failed update is still accepted when vendor already has a subdirectory,
                    // for example one left by the partly completed install.
                    if (processOutput.ExitCode != 0 && !IsAnyDependenciesInstalled(dirPath))
                    {
                        throw ParseInstallCommandError(processOutput, commandToUpdate);
                    }
                } else if (!IsAnyDependenciesInstalled(dirPath))
                {
                    // No outdated-lock message and an empty or missing vendor directory: the
                    // install failure becomes an exception.
                    throw ParseInstallCommandError(processOutput, installCommand);
                }
            }
        }

        /// <summary>
        /// Generate dependencies hierarchy
        /// /composer show --tree --format json
        /// </summary>
        /// <param name="dirPath"></param>
        /// <param name="commandUsed"></param>
        /// <returns>Dependencies tree result</returns>
        /// <exception cref="BuildDependenciesHierarchyException"></exception>
        private async Task<ComposerTreeResult> GetDependenciesTree(string dirPath, string commandUsed)
        {
            // show runs even after a tolerated install failure, so it lists only what ended up
            // installed.
            var processOutput = await ExecuteComposerCommand(dirPath, ComposerCommandToListDependenciesTree);

            // A failing show is never tolerated: it throws with the show command, stderr and
            // stdout.
            if (processOutput.ExitCode != 0)
                throw new BuildDependenciesHierarchyException("Failed getting composer Tree",
                    ResolvingModuleType.Composer, ComposerCommandToListDependenciesTree, processOutput.Error,
                    processOutput.Output);
            return ParseDependenciesTreeOutput(processOutput.Output, commandUsed);
        }

        private ComposerTreeResult ParseDependenciesTreeOutput(string output, string commandUsed)
        {
            // Empty output or output that is not a JSON object is not an error: it is logged and
            // turned into an empty tree.
            if (!string.IsNullOrEmpty(output) && _jsonFileParser.IsJsonObject(output))
            {
                return _jsonFileParser.ParseString<ComposerTreeResult>(output);
            }

            Logger.Info(
                $"'{ComposerPath} {commandUsed}' command did not install any dependencies.");
            return new ComposerTreeResult { Dependencies = new List<ComposerDependency>() };
        }

        /// <summary>
        /// Get dependencies list
        /// composer show --format json
        /// </summary>
        /// <param name="dirPath"></param>
        /// <param name="commandUsed"></param>
        /// <returns>Dependencies list result</returns>
        /// <exception cref="BuildDependenciesHierarchyException"></exception>
        private async Task<ComposerListResult> GetDependenciesList(string dirPath, string commandUsed)
        {
            var processOutput = await ExecuteComposerCommand(dirPath, ComposerCommandToListDependencies);

            if (processOutput.ExitCode != 0)
                throw new BuildDependenciesHierarchyException($"Failed getting composer dependencies list",
                    ResolvingModuleType.Composer, ComposerCommandToListDependencies, processOutput.Error,
                    processOutput.Output);
            return ParseDependenciesListOutput(processOutput.Output, commandUsed);
        }

        private ComposerListResult ParseDependenciesListOutput(string output, string commandUsed)
        {
            // Same rule as for the tree: empty or non-object output yields an empty list instead
            // of an exception.
            if (!string.IsNullOrEmpty(output) && _jsonFileParser.IsJsonObject(output))
            {
                return _jsonFileParser.ParseString<ComposerListResult>(output);
            }

            Logger.Info(
                $"'{ComposerPath} {commandUsed}' command did not install any dependencies.");
            return new ComposerListResult { Dependencies = new List<ComposerDependency>() };
        }

        /// <summary>
        /// Any subdirectory under vendor counts as installed; files directly in vendor do not, and
        /// a missing vendor directory counts as nothing installed.
        /// </summary>
        private static bool IsAnyDependenciesInstalled(string dirPath)
        {
            var vendorDirectory = Path.Combine(dirPath, "vendor");

            return Directory.Exists(vendorDirectory) && Directory.GetDirectories(vendorDirectory).Any();
        }

        private async Task<CommandResult> ExecuteComposerCommand(string workingDirectory, string args)
        {
            Logger.Info($"Executing `{ComposerPath} {args}` in workingDirectory={workingDirectory}");
            // The script path and arguments form one command line run in the project directory;
            // unlike ComposerService, no proxy environment is added here.
            var cmdInput = $"{ComposerPath} {args}";
            var outputResult = await _commandExecutor.ExecuteCommand(
                new CommandRequest(workingDirectory: workingDirectory, command: cmdInput)
            );
            // Repackages the executor's output, error and exit code into a CommandResult.
            return new CommandResult(outputResult.Output, outputResult.Error, outputResult.ExitCode);
        }

        private static Exception ParseInstallCommandError(CommandResult processOutput, string command)
        {
            // Without a mirror match the failure is reported as a generic
            // InstallDependenciesFailureException.
            var privateArtifactoryMatch = Regex.Match(processOutput.Error, PrivateArtifactoryError);

            if (!privateArtifactoryMatch.Success)
            {
                return new InstallDependenciesFailureException(
                        $"Failed to install Composer dependencies", ResolvingModuleType.Composer,
                        command, processOutput.Error, processOutput.Output
                    );
            }
            // A single match holds one capture in group 1, so one address line is added; e.g.
            // stderr "[RuntimeException] Failed to clone --mirror 'm1' 'x'" gives "Can't access
            // address: m1".
            var privateArtifactoryInaccessibleUrl = privateArtifactoryMatch.Groups[1].Captures.Select(x => $"Can't access address: {x.Value}");
            return new PrivateArtifactoryInaccessibleException(
                $"Failed to install Composer dependencies {Environment.NewLine}{string.Join(Environment.NewLine, privateArtifactoryInaccessibleUrl)}", ResolvingModuleType.Composer,
                command, processOutput.Error, processOutput.Output
            );
        }
    }
}
