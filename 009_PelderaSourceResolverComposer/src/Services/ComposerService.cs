/*
 * Runs the Composer command-line tool in a project directory to install packages and read its JSON
 * `show` output. It then hands each top-level tree entry to the dependencies provider, together
 * with a full package list and a production-only package list. ResolveDependencies first cleans
 * the manifest, then runs three install-and-show passes in order: full install with tree, full
 * install with flat list, and no-dev install with flat list. Install and show commands go through
 * ExecuteComposerCommand, which prefixes ComposerPath and adds proxy environment variables when
 * the scan arguments list proxies. Failed installs become exceptions, and an empty or non-object
 * show output becomes an empty result.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Composer.Models;
using Peldera.SourceResolver.Composer.Proxy;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Composer.Services
{
    public sealed class ComposerService : IComposerService
    {
        private static readonly IExtendedLogger Logger = Peldera.Logging.Logger.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Snapshot taken once in the constructor; additional Composer arguments and proxies are
        /// read from this object for every command, not re-fetched from the provider.
        /// </summary>
        private readonly IScanArguments _scanArguments;
        private readonly IScanArgumentsProvider _scanArgumentsProvider;
        private readonly IJsonFileParser _jsonFileParser;
        private readonly ICommandExecutor _commandExecutor;
        private readonly IComposerDependenciesProvider _composerDependenciesProvider;
        private readonly IComposerProxyBuilder _proxyBuilder;

        // Command parts
        private const string ComposerCommandToInstallAll = "install --no-scripts --no-autoloader --ignore-platform-reqs -n";
        /// <summary>
        /// Same as the full install except for --no-dev; the production list is read right after
        /// this install, so the show output reflects only non-dev packages.
        /// </summary>
        private const string ComposerCommandToInstallNoDev = "install --no-dev --no-scripts --no-autoloader --ignore-platform-reqs -n";
        /// <summary>
        /// Its JSON output is parsed into ComposerTreeResult; the flat variant below is parsed into
        /// ComposerListResult.
        /// </summary>
        private const string ComposerCommandToListDependenciesTree = "show --tree --format json";
        private const string ComposerCommandToListDependencies = "show --format json";

        // Errors
        private const string PrivateArtifactoryError = @"\[RuntimeException][^-]*--mirror ['""](.*?)['""] ['""]";

        public ComposerService(IJsonFileParser jsonParser, ICommandExecutor commandExecutor, IScanArgumentsProvider scanArgumentsProvider, IComposerDependenciesProvider composerDependenciesProvider, IComposerProxyBuilder proxyBuilder)
        {
            // Bare command name by default; set ComposerPath afterwards to run a different
            // executable, since every command string is built from it at call time.
            ComposerPath = "composer";

            _jsonFileParser = jsonParser;
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _scanArgumentsProvider = scanArgumentsProvider;
            _commandExecutor = commandExecutor;
            _composerDependenciesProvider = composerDependenciesProvider;
            _proxyBuilder = proxyBuilder;
        }

        public DependencyType DependencyType => DependencyType.Composer;

        /// <summary>
        /// Succeeds when `&lt;ComposerPath&gt; --version` runs successfully, so ComposerPath must
        /// be set before this is called.
        /// </summary>
        public Task<bool> IsInstalled()
        {
            return _commandExecutor.IsCommandSuccessfullyExecuted(
                new CommandRequest($"{ComposerPath} --version")
            );
        }

        public string ComposerPath { get; set; }

        /// <summary>
        /// The constructor calls GetScanArguments again, so the clone gets a fresh scan-arguments
        /// snapshot while keeping the current ComposerPath.
        /// </summary>
        public IComposerService Clone()
        {
            return new ComposerService(_jsonFileParser, _commandExecutor, _scanArgumentsProvider, _composerDependenciesProvider, _proxyBuilder)
            {
                ComposerPath = ComposerPath
            };
        }

        public async Task ResolveDependencies(
            IDependencyResolutionService dependencyResolutionService,
            string fullFilePath
        )
        {
            // GetDirectoryName returns null for a root path; the empty fallback makes the manifest
            // path below just the bare file name.
            var projectDirectory = Path.GetDirectoryName(fullFilePath) ?? string.Empty;
            var composerJsonPath = Path.Combine(projectDirectory, Constants.ManifestFileName);
            // Done before any Composer command, because every install and show below reads this
            // manifest.
            RemoveBomEncode(composerJsonPath);

            // Each of these three calls runs its own install followed by a show, which is six
            // Composer invocations in all, and the no-dev install must stay last.
            var composerDependencyTree = await GenerateDependencyTree(projectDirectory);
            var composerAllList = await GenerateAllDependencyList(projectDirectory);
            var composerProductionList = await GenerateProductionDependencyList(projectDirectory);
            // Shared across every ResolveDependency call, so a package reached from several roots
            // is recorded in one map; the map is not returned.
            var extractedDependencies = new Dictionary<ResolvedDependencyId, ResolvedDependencyV2>();

            // Only the top-level entries of the tree are iterated here.
            foreach (var dependency in composerDependencyTree.Dependencies)
                _composerDependenciesProvider.ResolveDependency(dependency, composerAllList, composerProductionList,
                    dependencyResolutionService, extractedDependencies);
        }

        public async Task<ComposerTreeResult> GenerateDependencyTree(string projectDirectory)
        {
            Ensure.NotNullOrWhitespace(nameof(projectDirectory), projectDirectory);

            await InstallDependencies(projectDirectory, ComposerCommandToInstallAll);
            // The install command is passed only so that the log message for empty output can name
            // it.
            return await GetDependenciesTree(projectDirectory, ComposerCommandToInstallAll);
        }

        public async Task<ComposerListResult> GenerateAllDependencyList(string projectDirectory)
        {
            Ensure.NotNullOrWhitespace(nameof(projectDirectory), projectDirectory);

            await InstallDependencies(projectDirectory, ComposerCommandToInstallAll);
            return await GetDependenciesList(projectDirectory, ComposerCommandToInstallAll);
        }

        public async Task<ComposerListResult> GenerateProductionDependencyList(string projectDirectory)
        {
            Ensure.NotNullOrWhitespace(nameof(projectDirectory), projectDirectory);

            await InstallDependencies(projectDirectory, ComposerCommandToInstallNoDev);
            return await GetDependenciesList(projectDirectory, ComposerCommandToInstallNoDev);
        }

        public void RemoveBomEncode(string composerJsonPath)
        {
            // Decoded without BOM detection, so a leading byte-order mark stays in the text as
            // U+FEFF, which Trim does not strip. The file is rewritten only when the content changes.
            var content = Encoding.UTF8.GetString(File.ReadAllBytes(composerJsonPath));
            var result = content.TrimStart('\uFEFF').Trim();
            if (content != result)
            {
                // This File.WriteAllText overload writes UTF-8 without a byte-order mark, so the
                // BOM is not written back.
                File.WriteAllText(composerJsonPath, result);
            }
        }

        /// <summary>
        /// Run composer install to get all dependencies in composer.lock file.
        /// </summary>
        /// <param name="dirPath"></param>
        /// <param name="commandToInstall"></param>
        private async Task InstallDependencies(string dirPath, string commandToInstall)
        {
            // When no entry exists for Composer, the value is null and interpolates as empty text.
            // The Trim then removes the trailing space, so "install ... -n " becomes "install ...
            // -n".
            _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType, out var composerAdditionalParameters);
            var installCommand = $"{commandToInstall} {composerAdditionalParameters}".Trim();

            var processOutput = await ExecuteComposerCommand(dirPath, installCommand);

            // Only the exit code decides failure; text on stderr with exit code 0 is ignored.
            if (processOutput.ExitCode != 0)
            {
                throw ParseInstallCommandError(processOutput, installCommand);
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
            // The show command runs with neither the additional scan arguments nor commandUsed;
            // commandUsed is used only in the log text.
            var processOutput = await ExecuteComposerCommand(dirPath, ComposerCommandToListDependenciesTree);

            if (processOutput.ExitCode != 0)
                throw new BuildDependenciesHierarchyException("Failed getting composer Tree",
                    ResolvingModuleType.Composer, ComposerCommandToListDependenciesTree, processOutput.Error,
                    processOutput.Output);
            return ParseDependenciesTreeOutput(processOutput.Output, commandUsed);
        }

        private ComposerTreeResult ParseDependenciesTreeOutput(string output, string commandUsed)
        {
            // Empty output or anything other than a JSON object is treated as "no packages", not
            // as an error.
            if (!string.IsNullOrEmpty(output) && _jsonFileParser.IsJsonObject(output))
            {
                return _jsonFileParser.ParseString<ComposerTreeResult>(output);
            }

            Logger.Info(
                $"'{ComposerPath} {commandUsed}' command did not install any dependencies.");
            // A non-null empty list keeps the foreach in ResolveDependencies working when nothing
            // was installed.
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
            // Like the tree variant, this ignores the additional scan arguments.
            var processOutput = await ExecuteComposerCommand(dirPath, ComposerCommandToListDependencies);

            if (processOutput.ExitCode != 0)
                throw new BuildDependenciesHierarchyException($"Failed getting composer dependencies list",
                    ResolvingModuleType.Composer, ComposerCommandToListDependencies, processOutput.Error,
                    processOutput.Output);
            return ParseDependenciesListOutput(processOutput.Output, commandUsed);
        }

        private ComposerListResult ParseDependenciesListOutput(string output, string commandUsed)
        {
            if (!string.IsNullOrEmpty(output) && _jsonFileParser.IsJsonObject(output))
            {
                return _jsonFileParser.ParseString<ComposerListResult>(output);
            }

            Logger.Info(
                $"'{ComposerPath} {commandUsed}' command did not install any dependencies.");
            // An empty list is returned for the same reason as the tree result, so callers never
            // receive null Dependencies.
            return new ComposerListResult { Dependencies = new List<ComposerDependency>() };
        }

        private Task<CommandResult> ExecuteComposerCommand(string workingDirectory, string args)
        {
            Logger.Info($"Executing `{ComposerPath} {args}` in workingDirectory={workingDirectory}");

            // Stays empty unless proxies are configured.
            var env = new Dictionary<string, string>();
            if (!_scanArguments.Proxies.IsNullOrEmpty())
            {
                env.AddRange(_proxyBuilder.GetProxy(_scanArguments.Proxies));
            }

            var commandInput = $"{ComposerPath} {args}";

            // Checked after AddRange, so if the proxy builder yields no entries, the request is
            // sent without an environment map.
            if (!env.IsNullOrEmpty())
            {
                return _commandExecutor.ExecuteCommand(
                    new CommandRequest(workingDirectory: workingDirectory, command: commandInput, env: env)
                );
            }

            return _commandExecutor.ExecuteCommand(
                new CommandRequest(workingDirectory: workingDirectory, command: commandInput)
            );
        }

        private static System.Exception ParseInstallCommandError(CommandResult processOutput, string command)
        {
            // Expects "[RuntimeException]", then text containing no hyphen, then --mirror followed
            // by two quoted arguments. With "--mirror 'A' 'B'", group 1 captures A.
            var privateArtifactoryMatch = Regex.Match(processOutput.Error, PrivateArtifactoryError);

            if (!privateArtifactoryMatch.Success)
            {
                return new InstallDependenciesFailureException(
                        $"Failed to install Composer dependencies", ResolvingModuleType.Composer,
                        command, processOutput.Error, processOutput.Output
                    );
            }
            // Regex.Match returns the first match and the group is not repeated, so this yields a
            // single "Can't access address" line.
            var privateArtifactoryInaccessibleUrl = privateArtifactoryMatch.Groups[1].Captures.Select(x => $"Can't access address: {x.Value}");
            // Puts the address lines on separate lines after the heading, and keeps the full
            // command, stderr and stdout for diagnosis.
            return new PrivateArtifactoryInaccessibleException(
                $"Failed to install Composer dependencies {System.Environment.NewLine}{string.Join(System.Environment.NewLine, privateArtifactoryInaccessibleUrl)}", ResolvingModuleType.Composer,
                command, processOutput.Error, processOutput.Output
            );
        }
    }
}
