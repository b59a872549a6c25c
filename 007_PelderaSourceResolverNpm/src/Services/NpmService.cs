/*
 * Wraps the npm command line behind INpmService with three operations: a version check, an install
 * and a JSON listing of the installed tree. Each goes through the injected ICommandExecutor. The
 * install appends any npm arguments from the scan arguments and throws on a nonzero exit, while
 * the listing throws only when the output is not a JSON object and parses it into
 * NpmListJsonResult otherwise.
 */
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Npm.Models;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Npm.Services
{
    public sealed class NpmService : INpmService
    {
        private const string NpmPath = "npm";
        /// <summary>
        /// --ignore-scripts stops npm from running the packages' install scripts during the
        /// install.
        /// </summary>
        private const string InstallCommand = NpmPath + " install --ignore-scripts";
        /// <summary>
        /// --all asks npm for the whole tree, not only the top-level packages, and --json makes the
        /// output readable by the JSON parser.
        /// </summary>
        private const string ListCommand = NpmPath + " ls --json --all";

        private readonly ICommandExecutor _commandExecutor;
        private readonly IJsonFileParser _jsonFileParser;
        private readonly IScanArguments _scanArguments;
        private readonly IExtendedLogger _logger;

        public NpmService(ICommandExecutor commandExecutor, IJsonFileParser jsonFileParser,
            IScanArgumentsProvider scanArgumentsProvider, IExtendedLogger logger)
        {
            _commandExecutor = commandExecutor;
            _jsonFileParser = jsonFileParser;
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _logger = logger;
        }

        public DependencyType DependencyType => DependencyType.Npm;

        public Task<bool> IsInstalled()
        {
            return _commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest($"{NpmPath} --version"));
        }

        public async Task RunInstallCommand(string workingDirectory)
        {
            // When the scan arguments hold nothing for npm, additionalArguments stays at its
            // default and interpolates as nothing, so the command is the base install followed by
            // a trailing space.
            _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Npm, out var additionalArguments);
            var installCommand = $"{InstallCommand} {additionalArguments}";
            _logger.Info($"Executing `{installCommand}` in workingDirectory={workingDirectory}");
            // The install runs in the manifest's folder, where npm creates node_modules and may
            // write a lock file.
            var installResult = await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, installCommand));
            if (installResult.ExitCode != 0)
            {
                // The exception keeps the full command, stderr and stdout, so the log shows the
                // exact arguments that failed.
                throw new InstallDependenciesFailureException(
                    "Could not install npm project with command `" + installCommand + "`",
                    ResolvingModuleType.Npm, installCommand, installResult.Error, installResult.Output);
            }
        }

        /// <summary>
        /// npm exits with 1 when the tree has problems (a missing or extraneous package) but still
        /// prints it, so the output is read whatever the exit code.
        /// </summary>
        public async Task<NpmListJsonResult> ListDependencies(string workingDirectory)
        {
            var listResult = await _commandExecutor.ExecuteCommandAndReadOutputFile(new CommandRequest(workingDirectory, ListCommand));
            // An empty output, or one that is not a JSON object such as plain error text, throws;
            // any object is parsed, even after a nonzero exit code.
            if (string.IsNullOrWhiteSpace(listResult.Output) || !_jsonFileParser.IsJsonObject(listResult.Output))
            {
                throw new BuildDependenciesHierarchyException("Could not list the npm dependencies with command `" + ListCommand + "`",
                    ResolvingModuleType.Npm, ListCommand, listResult.Error, listResult.Output);
            }

            return _jsonFileParser.ParseString<NpmListJsonResult>(listResult.Output);
        }
    }
}
