/*
 * Resolves Bower dependency trees by running commands through IBowerCommandExecutor and turning
 * their text output into BowerTextTreeRow objects. ResolveDependencyTree first asks for the whole
 * tree. If that throws InstallDependenciesFailureException and the scan arguments enable partial
 * results, it reads bower.json itself and runs one command per dependency. The partial flag lives
 * on the instance, so IsPartialResults reflects the latest ResolveDependencyTree call, and
 * concurrent calls on one instance share it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;

namespace Peldera.SourceResolver.Bower.Services
{
    /// <summary>
    /// Reads the dependency tree of a bower.json through bower-dependency-tree. When the whole tree
    /// fails and partial results are wanted, each dependency of the bower.json is resolved on its
    /// own and the trees that come out are joined: the result is then partial.
    /// </summary>
    public sealed class BowerService : IBowerService
    {
        private const string ManifestFileName = "bower.json";

        private readonly IBowerCommandExecutor _bowerCommandExecutor;
        private readonly IScanArgumentsProvider _scanArgumentsProvider;
        private readonly IExtendedLogger _logger;
        /// <summary>
        /// Cleared at the start of each resolve and set only when a single dependency's command
        /// exits non-zero in the fallback.
        /// </summary>
        private bool _isPartialResults;

        public BowerService(IBowerCommandExecutor bowerCommandExecutor, IScanArgumentsProvider scanArgumentsProvider, IExtendedLogger logger)
        {
            _bowerCommandExecutor = bowerCommandExecutor;
            _scanArgumentsProvider = scanArgumentsProvider;
            _logger = logger;
        }

        public Task<bool> IsInstalled() => _bowerCommandExecutor.IsInstalled();

        public bool IsPartialResults() => _isPartialResults;

        public async Task<IReadOnlyCollection<BowerTextTreeRow>> ResolveDependencyTree(string directory, string configFilePath)
        {
            _isPartialResults = false;
            var scanArguments = _scanArgumentsProvider.GetScanArguments();
            // Only the Production entry is used; if it is absent, additionalParameters stays null
            // and is passed on as null.
            scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Production, out var additionalParameters);
            // The config path is only logged and is never passed to a command.
            if (!string.IsNullOrEmpty(configFilePath))
            {
                // Bower reads the .bowerrc files of the folder and the folders above it itself.
                _logger.Debug($"Bower resolves {directory} with the config {configFilePath}");
            }

            // Any other exception type, or this one with partial results off, reaches the caller
            // unchanged.
            try
            {
                var result = await _bowerCommandExecutor.GetDependencyTree(directory, additionalParameters);
                return ParseRows(result.Output);
            }
            catch (InstallDependenciesFailureException ex) when (scanArguments.ShouldResolvePartialResults)
            {
                _logger.Warning($"Bower could not resolve the tree of {directory}, resolving its dependencies one by one", ex);
                var rows = await ResolveEachDependency(directory, additionalParameters);
                // Zero rows, whether every dependency failed or bower.json lists none, rethrows
                // the original exception instead of returning an empty tree.
                if (rows.Count == 0)
                {
                    throw;
                }

                return rows;
            }
        }

        private async Task<IReadOnlyCollection<BowerTextTreeRow>> ResolveEachDependency(string directory, string additionalParameters)
        {
            var rows = new List<BowerTextTreeRow>();
            // A missing or malformed bower.json throws here, inside the catch, and that exception
            // replaces the original one.
            var manifest = JObject.Parse(File.ReadAllText(Path.Combine(directory, ManifestFileName)));
            // A missing or non-object dependencies entry yields nothing; devDependencies are not
            // read.
            var dependencies = (manifest["dependencies"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>();
            foreach (var dependency in dependencies)
            {
                // The JSON value becomes the version text, so "jquery": "~3.1" runs for name
                // jquery and version ~3.1.
                var result = await _bowerCommandExecutor.GetDependencyTreeForDependency(
                    directory, dependency.Name, dependency.Value.ToString(), additionalParameters);
                if (result.ExitCode != 0)
                {
                    _logger.Warning($"Bower could not resolve {dependency.Name}#{dependency.Value}: {result.Error}");
                    // If every dependency succeeds, the flag stays false although the whole-tree
                    // command failed.
                    _isPartialResults = true;
                    continue;
                }

                // Trees are concatenated in manifest order, so a shared transitive dependency
                // appears once per tree.
                rows.AddRange(ParseRows(result.Output));
            }

            return rows;
        }

        /// <summary>
        /// Null output gives no rows, and lines that are not rows are dropped. Splitting on \n
        /// leaves a trailing \r, but the version pattern \S+ stops before it.
        /// </summary>
        private static IReadOnlyCollection<BowerTextTreeRow> ParseRows(string output) =>
            (output ?? string.Empty).Split('\n')
                .Select(BowerTextTreeRow.Parse)
                .Where(row => row != null)
                .ToList();
    }
}
