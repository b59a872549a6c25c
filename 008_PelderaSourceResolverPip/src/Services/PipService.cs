/*
 * Resolves one requirements file in four steps: create a virtual environment, install the file,
 * install pipdeptree, then print the tree and parse it into rows. Every step runs through Run, in
 * the file's folder, with the proxy variables. A failed step throws, except the whole-file install
 * when partial results are allowed; in that case each requirement is installed alone and the
 * result is marked partial. The environment folder is unique to the instance and is deleted by
 * Dispose, so each instance serves one file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.Pip.Models;
using Peldera.SourceResolver.Pip.Proxy;

namespace Peldera.SourceResolver.Pip.Services
{
    /// <summary>
    /// Installs a requirements file in a fresh virtual environment and reads the installed tree
    /// with pipdeptree. When the file does not install as a whole and partial results are wanted,
    /// each requirement is installed on its own, with the index options of the file, and the
    /// result is partial.
    /// </summary>
    public sealed class PipService : IPipService
    {
        private readonly IPipServiceCommandsProvider _commandsProvider;
        private readonly ICommandExecutor _commandExecutor;
        private readonly IPipExtraArgumentsProvider _extraArgumentsProvider;
        private readonly IScanArguments _scanArguments;
        private readonly IPipProxyBuilder _proxyBuilder;
        private readonly IExtendedLogger _logger;
        /// <summary>
        /// A new GUID in "N" form (32 hex digits) keeps services that run at the same time in
        /// separate folders under the temp path. The create command makes the folder and Dispose
        /// removes it.
        /// </summary>
        private readonly string _envName = Path.Combine(Path.GetTempPath(), "pip-env-" + Guid.NewGuid().ToString("N"));

        public PipService(IPipServiceCommandsProvider commandsProvider,
            ICommandExecutor commandExecutor,
            IPipExtraArgumentsProvider extraArgumentsProvider,
            IScanArguments scanArguments,
            IPipProxyBuilder proxyBuilder,
            IExtendedLogger logger)
        {
            _commandsProvider = commandsProvider;
            _commandExecutor = commandExecutor;
            _extraArgumentsProvider = extraArgumentsProvider;
            _scanArguments = scanArguments;
            _proxyBuilder = proxyBuilder;
            _logger = logger;
        }

        /// <summary>
        /// Runs without a working directory or proxy variables; the result is whatever the executor
        /// reports for the command's success.
        /// </summary>
        public Task<bool> IsInstalled() =>
            _commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest(_commandsProvider.BuildInstallationTestCommand()));

        public async Task<DependencyServiceResolutionResult<PipTextTreeRow>> ResolveDependencies(string requirementsFilePath,
            IScanMetadataCollectionScope scope)
        {
            var workingDirectory = Path.GetDirectoryName(requirementsFilePath);

            var createEnvironment = await Run(workingDirectory, _commandsProvider.BuildCreateVirtualEnvCommand(_envName));
            // Without the environment no later command can run, so this failure stops resolution
            // with the command, its error output and its standard output.
            if (createEnvironment.result.ExitCode != 0)
            {
                throw new PrerequisiteException("Failed to create a virtual environment", ResolvingModuleType.PackageManager,
                    createEnvironment.command, createEnvironment.result.Error, createEnvironment.result.Output);
            }

            var isPartialResult = false;
            var installFile = await Run(workingDirectory, _commandsProvider.BuildInstallRequirementFileCommand(_envName, requirementsFilePath));
            if (installFile.result.ExitCode != 0)
            {
                // Without partial results, a failed file install ends the scan here with an
                // install failure.
                if (!_scanArguments.ShouldResolvePartialResults)
                {
                    throw new InstallDependenciesFailureException("Failed to install the requirements file", ResolvingModuleType.PackageManager,
                        installFile.command, installFile.result.Error, installFile.result.Output);
                }

                _logger.Warning($"Failed to install {requirementsFilePath} as a whole, installing its requirements one by one");
                await InstallRequirementsOneByOne(workingDirectory, requirementsFilePath);
                // The result is marked partial even if every single requirement installs in the
                // one-by-one pass.
                isPartialResult = true;
            }

            var installTree = await Run(workingDirectory, _commandsProvider.BuildInstallDependencyTreeCommand(_envName));
            if (installTree.result.ExitCode != 0)
            {
                // This fails as a hierarchy error rather than an install error, because the
                // requirements themselves have already been installed by this point.
                throw new BuildDependenciesHierarchyException("Failed to install pipdeptree", ResolvingModuleType.PackageManager,
                    installTree.command, installTree.result.Error, installTree.result.Output);
            }

            var tree = await Run(workingDirectory, _commandsProvider.BuildResolveDependenciesCommand(_envName));
            if (tree.result.ExitCode != 0)
            {
                throw new BuildDependenciesHierarchyException("Failed to read the dependency tree", ResolvingModuleType.PackageManager,
                    tree.command, tree.result.Error, tree.result.Output);
            }

            // Parse skips any output line that is neither a top-level row nor a requirement row,
            // so stray output does not break the result.
            return new DependencyServiceResolutionResult<PipTextTreeRow>
            {
                Dependencies = PipTextTreeRow.Parse(tree.result.Output),
                IsPartialResult = isPartialResult
            };
        }

        /// <summary>
        /// Option lines ("-i URL", "--extra-index-url URL", ...) give the extra arguments; every
        /// other line that is no comment is one requirement. A requirement that fails is logged and
        /// left out.
        /// </summary>
        private async Task InstallRequirementsOneByOne(string workingDirectory, string requirementsFilePath)
        {
            // A line with a trailing comment, such as "requests  # note", is kept whole; only
            // lines that start with '#' are dropped.
            var lines = File.ReadAllLines(requirementsFilePath)
                .Select(line => line.Trim())
                .Where(line => line.Length > 0 && !line.StartsWith("#"))
                .ToList();

            // Every line reaches the provider before any install. Index options written after the
            // requirements therefore still apply to each of them.
            foreach (var line in lines)
            {
                _extraArgumentsProvider.UpdateArguments(line);
            }

            // Any line starting with "-", including "-r" and "-e" lines, is treated as an option
            // and is not installed as a requirement.
            foreach (var requirement in lines.Where(line => !line.StartsWith("-")))
            {
                var install = await Run(workingDirectory,
                    _commandsProvider.BuildInstallRequirementCommand(_envName, requirement, _extraArgumentsProvider));
                if (install.result.ExitCode != 0)
                {
                    // A failed requirement is only logged; the loop goes on, and the tree later
                    // shows whatever did install.
                    _logger.Warning($"Failed to install requirement {requirement}: {install.result.Error}");
                }
            }
        }

        private async Task<(string command, CommandResult result)> Run(string workingDirectory, string command)
        {
            // The proxy variables are rebuilt from the scan arguments for every command. With no
            // Http or Https proxy the dictionary is empty.
            IDictionary<string, string> environment = _proxyBuilder.GetProxy(_scanArguments.Proxies);
            return (command, await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, command, environment)));
        }

        /// <summary>
        /// Removes the virtual environment.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Only IO and access errors are caught and logged; any other exception from the
                // delete propagates to the caller.
                if (Directory.Exists(_envName))
                {
                    Directory.Delete(_envName, true);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _logger.Warning($"Failed to remove the virtual environment {_envName}: {e.Message}");
            }
        }
    }
}
