/*
 * Produces the text of the Go module graph in one of two ways. GenerateDependenciesGraph first
 * checks that go is installed, then runs the graph command in the folder of
 * resolveOptions.ManifestFile and throws when it exits nonzero. GenerateDependenciesGraphFallback
 * does not check for go. It saves the manifest's text, lets IGoModulesFallbackService rewrite the
 * file on disk, runs the graph in its folder and returns whatever exit code came back, then writes
 * the saved text back.
 */
using System.IO;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.GoModules.CommandExecutor;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;

namespace Peldera.SourceResolver.GoModules.GraphGenerator
{
    /// <summary>
    /// Runs the go tool in the manifest's folder to print the module graph, directly or after the
    /// fallback has added the requirements one at a time.
    /// </summary>
    public sealed class GraphGeneratorService : IGraphGeneratorService
    {
        private readonly IGoModulesCommandExecutor _goModulesCommandExecutor;
        private readonly IGoModulesFallbackService _fallbackService;
        private readonly IFileSystem _fileSystem;
        private readonly IExtendedLogger _logger;

        public GraphGeneratorService(IGoModulesCommandExecutor goModulesCommandExecutor,
            IGoModulesFallbackService fallbackService, IFileSystem fileSystem, IExtendedLogger logger)
        {
            _goModulesCommandExecutor = goModulesCommandExecutor;
            _fallbackService = fallbackService;
            _fileSystem = fileSystem;
            _logger = logger;
        }

        public async Task<GraphGenerationResult> GenerateDependenciesGraph(IScanMetadataCollectionScope scope,
            string baseDirectory, string relativeFilePath, GoModulesResolveOptions resolveOptions)
        {
            // Checked before the graph runs, so a missing go tool surfaces as a
            // PrerequisiteException with status GoModulesNotAvailable rather than as a failed
            // command.
            if (!await _goModulesCommandExecutor.IsInstalled())
            {
                throw new PrerequisiteException("Go is not available", ResolvingModuleType.GoModules,
                    DependencyResolverStatus.GoModulesNotAvailable);
            }

            // The folder comes from the options' manifest path, not from baseDirectory and
            // relativeFilePath; a manifest at /repo/svc/go.mod runs the command in /repo/svc.
            var commandResult = await _goModulesCommandExecutor.GenerateGraph(Path.GetDirectoryName(resolveOptions.ManifestFile));
            if (commandResult.ExitCode != 0)
            {
                // Recorded on the scan scope before throwing, so the diagnostics keep the failure
                // while the exception carries the command's error and output.
                scope.AddDiagnosticStringValue("processOutput_Failure", "Dependencies graph generation failure");
                throw new InstallDependenciesFailureException($"Failed to run {GoModulesCommandExecutor.GraphCommand} command",
                    ResolvingModuleType.GoModules, GoModulesCommandExecutor.GraphCommand, commandResult.Error, commandResult.Output);
            }

            return new GraphGenerationResult { ExitCode = 0, Output = commandResult.Output };
        }

        public async Task<GraphGenerationResult> GenerateDependenciesGraphFallback(IScanMetadataCollectionScope scope,
            string baseDirectory, string relativeFilePath)
        {
            var manifestFilePath = Path.Combine(baseDirectory, relativeFilePath);
            // Read before the fallback touches the file, since the finally block needs this exact
            // text to restore it.
            var originalFileContent = _fileSystem.ReadFile(manifestFilePath);
            try
            {
                await _fallbackService.ApplyFallbackSystem(manifestFilePath, originalFileContent);
                var commandResult = await _goModulesCommandExecutor.GenerateGraph(Path.GetDirectoryName(manifestFilePath));
                if (commandResult.ExitCode != 0)
                {
                    // Only logged: the caller still gets the nonzero exit code, the error text and
                    // IsFallback in the result and decides what to do with them.
                    _logger.Error($"Failed to run {GoModulesCommandExecutor.GraphCommand} command after the fallback: {commandResult.Error}");
                }

                return new GraphGenerationResult
                {
                    ExitCode = commandResult.ExitCode, Output = commandResult.Output, ErrorMessage = commandResult.Error,
                    IsFallback = true
                };
            }
            finally
            {
                // Runs whether the fallback and the graph succeed or throw, so the manifest gets
                // back the content read above.
                _fileSystem.RestoreContent(manifestFilePath, originalFileContent);
            }
        }
    }
}
