/*
 * Drives Ant for the Ivy resolver in two steps. IsIvyAvailable runs ant -diagnostics and looks for
 * an Ivy jar in what it prints. GenerateReportFiles runs the injected report target on a build
 * file and throws when Ant fails. The scan arguments are read once, when the object is built, so
 * every later run uses the proxies of that moment.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.Ivy.Proxy;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;

namespace Peldera.SourceResolver.Ivy.CommandExecutor
{
    /// <summary>
    /// Runs Ant on the prepared build file with the report target, in the build file's folder (Ant's
    /// base directory, where the report target writes ./ivyReports), with the proxy in ANT_OPTS.
    /// </summary>
    public sealed class IvyCommandExecutor : IIvyCommandExecutor
    {
        private const string CheckIvyCommand = "ant -diagnostics";
        /// <summary>
        /// Ant exits with a nonzero code when the build file has no target of this name, and
        /// GenerateReportFiles turns that into an exception.
        /// </summary>
        private const string ReportGenerationTargetName = "generateIvyReportsForDependencyScan";

        /// <summary>
        /// The Ivy jar in the jar listings and class path that "ant -diagnostics" prints.
        /// </summary>
        private static readonly Regex IvyJarPattern = new(@"\bivy[\w.-]*\.jar\b", RegexOptions.IgnoreCase);

        private readonly ICommandExecutor _commandExecutor;
        private readonly IIvyProxyBuilder _proxyBuilder;
        private readonly IScanArguments _scanArguments;
        private readonly IExtendedLogger _logger;

        public IvyCommandExecutor(ICommandExecutor commandExecutor, IIvyProxyBuilder proxyBuilder,
            IScanArgumentsProvider scanArgumentsProvider, IExtendedLogger logger)
        {
            _commandExecutor = commandExecutor;
            _proxyBuilder = proxyBuilder;
            // Read once here, so later changes behind the provider are not seen by this instance.
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _logger = logger;
        }

        public async Task<bool> IsIvyAvailable()
        {
            var result = await _commandExecutor.ExecuteCommand(new CommandRequest(CheckIvyCommand));
            // Both checks are needed: Ant can run fine with no Ivy on its class path, so a zero
            // exit code alone does not prove Ivy is there.
            return result.ExitCode == 0 && IvyJarPattern.IsMatch(result.Output);
        }

        public void GenerateReportFiles(string baseDirectory, string buildFileRelativePath)
        {
            var buildFilePath = Path.Combine(baseDirectory, buildFileRelativePath);
            // -noinput makes Ant fail rather than wait for console input, and the build file path
            // is sanitized before it goes into the command line.
            var command = $"ant -noinput -buildfile {PathUtil.SanitizeFilePath(buildFilePath)} {ReportGenerationTargetName}";
            // The proxy builder turns the scan's proxies into the environment variables the Ant
            // process gets.
            var environment = _proxyBuilder.GetProxy(_scanArguments.Proxies);

            // GetResult blocks the caller until Ant ends and rethrows any exception of the call
            // itself, not wrapped in an AggregateException.
            var result = _commandExecutor
                .ExecuteCommand(new CommandRequest(Path.GetDirectoryName(buildFilePath), command, environment))
                .GetAwaiter().GetResult();

            // The exception carries the command, the error output and the standard output, so the
            // caller can report why Ant failed.
            if (result.ExitCode != 0)
            {
                _logger.Debug($"Ivy report generation failed with exit code {result.ExitCode}");
                throw new InstallDependenciesFailureException("Ant failed to generate the Ivy reports",
                    ResolvingModuleType.Ivy, command, result.Error, result.Output);
            }
        }
    }
}
