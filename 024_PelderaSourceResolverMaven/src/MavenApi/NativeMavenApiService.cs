/*
 * Resolves Maven dependencies by running a native resolver executable on Linux, reading the JSON
 * file it writes and turning the node tree into resolved-dependency records.
 * TryResolvePartialResults builds a default result, checks the executable exists, then prepares a
 * local repository folder and a temporary output path. It then runs the command.
 * ReadResolvedDependencies then deserializes the output, and ConvertResolvedDependencies walks it
 * through the recursive AggregateResolvedDependencies. The folder and the output file are disposed
 * in a finally block before MavenResolution merges the converted data into the default result.
 * ShouldUseNewTreeStructure is read again at each step, so the V1 or V2 result built first matches
 * the records the walk produces only while that flag stays the same.
 */
using System.Runtime.CompilerServices;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.Maven.CommandExecutor;
using Peldera.SourceResolver.Maven.CommandGenerator;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.Infra;

namespace Peldera.SourceResolver.Maven.MavenApi
{
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using Peldera.SourceResolver.Infrastructure.Utils;

    using DependenciesScanResolvedDependency = Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan.ResolvedDependency;

    using Disposable = Infrastructure.Utils.Disposable;
    using DisposableFolder = Infrastructure.Utils.DisposableFolder;
    using IScanMetadataCollectionScope = Peldera.SourceResolver.Infrastructure.Diagnostics.IScanMetadataCollectionScope;

    public sealed class NativeMavenApiService : INativeMavenApiService
    {
        private readonly IMavenCommandExecutor _mavenCommandExecutor;
        private readonly IMavenCommandGenerator _mavenCommandGenerator;
        private readonly IScanArguments _scanArguments;
        private readonly IUserContext _userContext;
        private readonly IExtendedLogger _logger;

        public NativeMavenApiService(IMavenCommandExecutor mavenCommandExecutor,
            IMavenCommandGenerator mavenCommandGenerator,
            IScanArgumentsProvider scanArgumentsProvider,
            IUserContextProvider userContextProvider,
            IExtendedLogger logger)
        {
            _mavenCommandExecutor = mavenCommandExecutor;
            _mavenCommandGenerator = mavenCommandGenerator;
            // Scan arguments and user context are fetched once here, and every later call reuses
            // them.
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _userContext = userContextProvider.GetUserContext();
            _logger = logger;
        }

        public async Task<DependencyResolutionResult> TryResolvePartialResults(string baseDirectory,
            string manifestFileRelativePath, IScanMetadataCollectionScope mavenScope)
        {
            // The default result says MavenNoPartialResults. It is returned directly, with a
            // changed status, when the executable is missing. Otherwise it is the target that the
            // converted results are merged into.
            DependencyResolutionResult resolutionResult = !_scanArguments.ShouldUseNewTreeStructure
                ? new DependencyResolutionResultV1(null)
                {
                    PackageManagerFile = manifestFileRelativePath,
                    ResolvingModuleType = ResolvingModuleType.Maven,
                    DependencyResolverStatus = DependencyResolverStatus.MavenNoPartialResults
                }
                : new DependencyResolutionResultV2(null, null)
                {
                    PackageManagerFile = manifestFileRelativePath,
                    ResolvingModuleType = ResolvingModuleType.Maven,
                    DependencyResolverStatus = DependencyResolverStatus.MavenNoPartialResults
                };

            // This returns before any folder or temporary file is created, so nothing needs
            // cleanup on this path.
            if (!_mavenCommandExecutor.IsNativeMavenApiInstalled())
            {
                resolutionResult.DependencyResolverStatus = DependencyResolverStatus.MavenApiNotInstalled;

                return resolutionResult;
            }

            DisposableFolder localRepositoryFolder = MavenResolution.GetLocalRepository(baseDirectory, _logger);

            // The resolver writes its JSON here through the -o argument. ReadResolvedDependencies
            // reads it back from the same path.
            string outputFilePath = _userContext.GetTempFilePath();

            // Deletes the output file on dispose, but only when the resolver actually created it.
            var disposableOutputFilePath = new Disposable(
                () =>
                {
                    if (File.Exists(outputFilePath))
                        File.Delete(outputFilePath);
                }, _logger);

            // This is assigned only at the end of the try block. Any exception escapes after
            // cleanup, so the return below only runs once this holds a value.
            MavenDependencyServiceResolutionResult mavenDependencyServiceResolutionResult;
            try
            {
            string resolveDependenciesCommand =
                _mavenCommandGenerator.BuildNativeApiArgs(manifestFileRelativePath, localRepositoryFolder.ToString(),
                    outputFilePath);

            // baseDirectory is the working directory, so the relative manifest path in the command
            // resolves against it.
            CommandResult commandResult =
                await _mavenCommandExecutor.InvokeCliService(baseDirectory, resolveDependenciesCommand);

            // A non-zero exit records a diagnostic and throws. No partial result is produced, and
            // the exception reaches the caller after the finally block runs.
            if (commandResult.ExitCode != 0)
            {
                mavenScope.AddDiagnosticStringValue("processOutput_Failure", "Dependency installation failure");

                _logger.Debug($"Maven dependency resolution step has failed with exit code {commandResult.ExitCode}");
                throw new MavenApiException(
                    $"Could not resolve dependencies of project at {manifestFileRelativePath}: {commandResult.Error}");
            }

            MavenDependenciesTree mavenDependenciesTree = ReadResolvedDependencies(outputFilePath);
            mavenDependencyServiceResolutionResult =
                ConvertResolvedDependencies(mavenScope, mavenDependenciesTree, manifestFileRelativePath);
            _logger.Debug(
                $"Resolved {mavenDependencyServiceResolutionResult.GetDependencyCount()} dependencies, is partial result: {mavenDependencyServiceResolutionResult.IsPartialResult}");
            
            }
            finally
            {
                // Cleanup runs on both the success and the failure paths.
                localRepositoryFolder.Dispose();
                disposableOutputFilePath.Dispose();
            }

            // Fills the default result built above from the converted dependencies and the partial
            // flag.
            return MavenResolution.ConvertMavenResultsToDependencyResolutionResult(mavenDependencyServiceResolutionResult, resolutionResult);
        }
        
        /// <summary>
        /// Any exception except PrivateArtifactoryInaccessibleException is logged and rewrapped as
        /// MavenApiException, so the private-repository signal reaches the caller unchanged. Output
        /// deserialized as null, or with null HierarchicalDependencies, fails with a null reference
        /// here and is wrapped the same way.
        /// </summary>
        private MavenDependencyServiceResolutionResult ConvertResolvedDependencies(IScanMetadataCollectionScope diagnosticsScope, MavenDependenciesTree dependenciesTree, string manifestFile) {
            try {
                // This stays null in V1 mode. AggregateResolvedDependencies then collects into its
                // own list instead of the service.
                IDependencyResolutionService dependencyResolutionService = null;
                if (_scanArguments.ShouldUseNewTreeStructure)
                {
                    dependencyResolutionService = new DependencyResolutionService();
                    // The reset comes first, then the manifest file and module type are set,
                    // before any dependency is added.
                    dependencyResolutionService.ResetDependencyResolution();
                    dependencyResolutionService.SetPackageManagerFile(manifestFile);
                    dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Maven);
                }

                (var dependencies, bool isPartialResult) =
                    AggregateResolvedDependencies(diagnosticsScope, dependenciesTree.HierarchicalDependencies, dependencyResolutionService);

                return new MavenDependencyServiceResolutionResult {
                    DependencyResolutionService = dependencyResolutionService,
                    Dependencies = new ReadOnlyCollection<DependenciesScanResolvedDependency>(dependencies),
                    IsPartialResult = isPartialResult,
                    ManifestFileRelativePath = manifestFile
                };
            }
            catch (Exception ex) when (ex is not PrivateArtifactoryInaccessibleException) {
                _logger.Error("Failed to resolve maven dependencies due to an unexpected error", ex);
                throw new MavenApiException("Failed to resolve maven dependencies due to an unexpected error", ex);
            }
        }

        /// <summary>
        /// Walks the tree depth first. Top-level nodes are direct and every nested call passes
        /// isDirect false. Each node becomes a V1 or V2 record linked to its parent. A level is
        /// partial if any node on it failed or any subtree returned partial.
        /// </summary>
        private (List<DependenciesScanResolvedDependency>, bool) AggregateResolvedDependencies(IScanMetadataCollectionScope diagnosticsScope,
            IEnumerable<HierarchicalMavenDependencyNode> nodes, 
            IDependencyResolutionService dependencyResolutionService, 
            DependenciesScanResolvedDependency parent = null, 
            List<DependenciesScanResolvedDependency> dependencies = null, 
            bool isDirect = true)
        {
            // Only the top-level call creates the list. Nested calls receive the same list, so all
            // levels append to one flat list.
            dependencies ??= new List<DependenciesScanResolvedDependency>();
            bool isPartialResult = false;
            // This is local to each call, so it reflects only the nodes at this level, not those
            // in deeper levels.
            bool repositoryNotAvailableFailure = false;

            foreach (HierarchicalMavenDependencyNode node in nodes)
            {
                // Checked before the skip below, so failed nodes still count toward the repository
                // check.
                repositoryNotAvailableFailure = repositoryNotAvailableFailure || IsRepositoryNotAvailableError(node);

                // continue comes before the recursion, so a failed node's children are never
                // visited. The result is marked partial.
                if (node.Failures?.Count > 0)
                {
                    // Two failures render as "[r1:d1],[r2:d2]".
                    string failures = string.Join(',', node.Failures.Select(f => $"[{f.Reason}:{f.Details}]"));
                    _logger.Warning($"Skipping the node {node} due to errors: {failures}");
                    isPartialResult = true;
                    continue;
                }

                DependenciesScanResolvedDependency resolvedDependency;

                if (_scanArguments.ShouldUseNewTreeStructure)
                {
                    // Each V2 record gets a fresh Guid. The service, not the list, holds V2
                    // records.
                    var resolvedDependencyV2 = ResolvedDependencyCreatorV2.CreateMaven(Guid.NewGuid(), node.GroupId, node.ArtifactId, node.Version, isDirect,
                        MavenResolution.IsDevelopmentScope(node.Scope));
                    resolvedDependency = resolvedDependencyV2;
                    dependencyResolutionService.AddDependency(resolvedDependencyV2);
                    // At the top level parent is null, so no link is made.
                    if (parent as ResolvedDependencyV2 is { } resolvedDependencyV2Parent)
                    {
                        dependencyResolutionService.AddChildDependency(resolvedDependencyV2Parent, resolvedDependencyV2);
                    }
                }
                else
                {
                    resolvedDependency = ResolvedDependencyCreatorV1.CreateMaven(node.GroupId, node.ArtifactId, node.Version, isDirect,
                        MavenResolution.IsDevelopmentScope(node.Scope));
                    // V1 records go into the shared flat list. The parent keeps the child's Id,
                    // and the tree is not nested.
                    dependencies.Add(resolvedDependency);
                    if (parent is ResolvedDependencyV1 resolvedDependencyV1)
                    {
                        resolvedDependencyV1.AddChild(resolvedDependency.Id);
                    }
                }

                if (node.NestedDependencies != null)
                {
                    // Only the partial flag is used from the nested call. Its dependencies are
                    // already in the shared list or in the service.
                    bool nodePartialResult = AggregateResolvedDependencies(diagnosticsScope, node.NestedDependencies, dependencyResolutionService,
                        resolvedDependency, dependencies, false).Item2;
                    isPartialResult |= nodePartialResult;
                }
            }

            // In V2 mode the list comes from the service. Otherwise it is the shared list, which
            // at a nested level already holds every dependency added so far.
            var result = (dependencyResolutionService?.EndDependencyResolution().GetDependencies().ToList() ?? dependencies);

            // Two top-level nodes that both fail with RepositoryNotAccessible leave the result
            // empty and throw. If one of them resolves, the other's failure only marks the result
            // partial.
            if (result.Any() == false && repositoryNotAvailableFailure)
            {
                diagnosticsScope.AddDiagnosticStringValue("privateRepository_Failure", "Private repositories");

                throw new PrivateArtifactoryInaccessibleException(
                    "Repository is not available for any dependency",
                    ResolvingModuleType.Maven);
            }

            return (result, isPartialResult);
        }
        
        private static bool IsRepositoryNotAvailableError(MavenDependencyNode node)
        {
            // A null Failures list yields null, so the result is false.
            return node.Failures?.FirstOrDefault(f => f.Code == ResolutionFailureCode.RepositoryNotAccessible) != null;
        }

        /// <summary>
        /// Any read or parse error, including a missing file, is wrapped in MavenApiException. JSON
        /// that is literally null returns null without an error.
        /// </summary>
        private MavenDependenciesTree ReadResolvedDependencies(string outputFilePath)
        {
            MavenDependenciesTree mavenDependenciesTree;

            try
            {
                string fileContent = File.ReadAllText(outputFilePath);

                // Logs the entire resolver output at debug level.
                _logger.Debug("Response data from maven resolver library: " + fileContent); 

                mavenDependenciesTree = Newtonsoft.Json.JsonConvert.DeserializeObject<MavenDependenciesTree>(fileContent);
            }
            catch (Exception e)
            {
                throw new MavenApiException($"Could not read the resolved dependencies from {outputFilePath}: {e}", e);
            }

            return mavenDependenciesTree;
        }
    }
}
