/*
 * Resolves one package.json to the npm packages installed for it, in two result shapes that share
 * one pipeline. Both public methods check the paths, open a diagnostics scope, preset status
 * CannotResolveFile and stop with NpmNotAvailable when npm is missing. Otherwise they call
 * ResolvePackages, which may install or bootstrap first, then reads the manifest, the installed
 * tree and any Lerna root tree and passes them to NpmDependencyTree.Build. ResolveDependencies
 * turns the nodes into V1 records in a result it builds itself, while ResolveDependenciesNewTree
 * feeds them to the injected IDependencyResolutionService, resetting it first and reading it back
 * with EndDependencyResolution.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Npm.FileModel;
using Peldera.SourceResolver.Npm.Models;
using Peldera.SourceResolver.Npm.Services;
using Peldera.SourceResolver.Npm.Util;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Npm
{
    /// <summary>
    /// Resolves a package.json from its package-lock.json when there is one, else from the tree
    /// that `npm ls` reads from node_modules. When installing is allowed, a project without a lock
    /// file is installed first, and a Lerna root (a folder with lerna.json) is bootstrapped.
    /// </summary>
    public sealed class NpmDependencyResolver : IDependencyResolver
    {
        private readonly IFileSystem _fileSystem;
        private readonly INpmService _npmService;
        private readonly ILernaService _lernaService;
        private readonly IJsonFileParser _jsonFileParser;
        private readonly IScanArguments _scanArguments;
        private readonly IDependencyResolutionService _dependencyResolutionService;
        private readonly IExtendedLogger _logger;

        public NpmDependencyResolver(
            INpmService npmService,
            ILernaService lernaService,
            IJsonFileParser jsonFileParser,
            IScanArgumentsProvider scanArgumentsProvider,
            IFileSystem fileSystem,
            IDependencyResolutionService dependencyResolutionService,
            IExtendedLogger logger)
        {
            _fileSystem = fileSystem;
            _npmService = npmService;
            _lernaService = lernaService;
            _jsonFileParser = jsonFileParser;
            // Taken once here; the only value read later is the Lerna hoist flag passed to the
            // bootstrap.
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _dependencyResolutionService = dependencyResolutionService;
            _logger = logger;
        }

        public async Task<DependencyResolutionResult> ResolveDependencies(string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions,
            IScanMetadataCollectionScope scope)
        {
            // These checks sit outside the try block, so a null or blank path throws to the caller
            // instead of becoming a Failed status.
            Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
            Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);

            // The using block closes the scope on every return below, the early NpmNotAvailable
            // one included.
            using (scope.StartNewScope(nameof(NpmDependencyResolver)))
            {
                // The preset status stands only until one of the paths below overwrites it, and
                // each of them does.
                var dependencyResolutionResult = new DependencyResolutionResultV1
                {
                    PackageManagerFile = relativeFilePath,
                    ResolvingModuleType = ResolvingModuleType.Npm,
                    DependencyResolverStatus = DependencyResolverStatus.CannotResolveFile
                };

                // npm is checked before any file is read or installed, and its absence is reported
                // as a result, not thrown.
                if (!await _npmService.IsInstalled())
                {
                    _logger.Error("Npm package manager is not installed");
                    dependencyResolutionResult.DependencyResolverStatus = DependencyResolverStatus.NpmNotAvailable;
                    return dependencyResolutionResult;
                }

                try
                {
                    var packages = await ResolvePackages(baseDirectory, relativeFilePath, resolveOptions);
                    // ToResolvedDependencies gives each record its children's ids, so the flat
                    // list still carries the tree.
                    dependencyResolutionResult.Dependencies.AddRange(NpmDependencyTree.ToResolvedDependencies(packages));
                    dependencyResolutionResult.DependencyResolverStatus = DependencyResolverStatus.Success;
                }
                catch (PackageManagerException packageManagerException)
                {
                    packageManagerException.Log(_logger);
                    dependencyResolutionResult.DependencyResolverStatus = packageManagerException.Status;
                    dependencyResolutionResult.Message = "Npm package manager failed - " + packageManagerException.Message;
                }
                catch (Exception e)
                {
                    // Anything else is logged with the file and resolver type and reported as
                    // Failed with the exception's message.
                    _logger.Error($"Exception was thrown while trying to resolve file {relativeFilePath} with Resolver {typeof(NpmDependencyResolver)}", e);
                    dependencyResolutionResult.DependencyResolverStatus = DependencyResolverStatus.Failed;
                    dependencyResolutionResult.Message = "NpmDependencyResolver failed - " + e.Message;
                }

                return dependencyResolutionResult;
            }
        }

        public async Task<DependencyResolutionResult> ResolveDependenciesNewTree(IScanMetadataCollectionScope scope,
            ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
        {
            Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
            Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);

            using (scope.StartNewScope(nameof(NpmDependencyResolver)))
            {
                // The service is a field, so it keeps state between calls on this resolver;
                // resetting first clears whatever an earlier resolution left in it.
                _dependencyResolutionService.ResetDependencyResolution();
                _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
                _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Npm);
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.CannotResolveFile);

                if (!await _npmService.IsInstalled())
                {
                    _logger.Error("Npm package manager is not installed");
                    _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.NpmNotAvailable);
                    // Even the early exit goes through EndDependencyResolution, which hands back
                    // the result holding the NpmNotAvailable status.
                    return _dependencyResolutionService.EndDependencyResolution();
                }

                try
                {
                    var packages = await ResolvePackages(baseDirectory, relativeFilePath, resolveOptions);
                    // AddDependencies adds every record before linking any parent to a child.
                    NpmDependencyTree.AddDependencies(_dependencyResolutionService, packages);
                    _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Success);
                }
                catch (PackageManagerException packageManagerException)
                {
                    packageManagerException.Log(_logger);
                    _dependencyResolutionService.SetDependencyResolverStatus(packageManagerException.Status);
                    _dependencyResolutionService.SetMessage("Npm package manager failed - " + packageManagerException.Message);
                }
                catch (Exception e)
                {
                    _logger.Error($"Exception was thrown while trying to resolve file {relativeFilePath} with Resolver {typeof(NpmDependencyResolver)}", e);
                    _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
                    _dependencyResolutionService.SetMessage("NpmDependencyResolver failed - " + e.Message);
                }

                return _dependencyResolutionService.EndDependencyResolution();
            }
        }

        /// <summary>
        /// A lock file found at the start is read as it is, with no install (a Lerna root still
        /// bootstraps its packages). Without one, the project is installed when that is allowed (a
        /// Lerna root by its bootstrap), and `npm ls` lists the tree. Options of another type
        /// (none given) allow installing.
        /// </summary>
        private async Task<IReadOnlyCollection<NpmPackageNode>> ResolvePackages(string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions)
        {
            // Every command runs and every file is looked for in the manifest's own folder:
            // baseDirectory /repo with relativeFilePath packages/a/package.json gives
            // /repo/packages/a.
            var workingDirectory = Path.GetDirectoryName(Path.Combine(baseDirectory, relativeFilePath));
            var lockFilePath = Path.Combine(workingDirectory, NpmFiles.LockFileName);
            // Taken before any install, so a lock file that `npm install` writes does not change
            // the read path: a project installed here is still read through `npm ls`.
            var hasLockFile = _fileSystem.FileExists(lockFilePath);

            // Only NpmResolveOptions with the flag false skips this block; null options give null,
            // and null != false is true.
            if ((resolveOptions as NpmResolveOptions)?.InstallDependenciesAllowed != false)
            {
                // lerna.json is checked first, so a Lerna root bootstraps even when it has a lock
                // file and never runs `npm install` here.
                if (_fileSystem.FileExists(Path.Combine(workingDirectory, NpmFiles.LernaConfigurationFileName)))
                {
                    await BootstrapLernaProject(workingDirectory);
                }
                else if (!hasLockFile)
                {
                    await _npmService.RunInstallCommand(workingDirectory);
                }
            }

            // The manifest is read after any install; Build uses only its dependency and
            // development dependency lists, as the roots of the walk.
            var manifest = _jsonFileParser.ParseString<PackageJsonFile>(
                await _fileSystem.ReadFileAsync(Path.Combine(workingDirectory, NpmFiles.ManifestFileName)));
            var hoistedTree = await ReadLernaRootTree(baseDirectory, workingDirectory);

            // The lock file's "dependencies" map and the `npm ls` tree share the
            // PackageLockDependency shape, so Build reads either one.
            var installedTree = hasLockFile
                ? PackageLockReader.Read(await _fileSystem.ReadFileAsync(lockFilePath)).Dependencies
                : (await _npmService.ListDependencies(workingDirectory)).Dependencies;

            return NpmDependencyTree.Build(manifest, installedTree, hoistedTree);
        }

        private async Task BootstrapLernaProject(string workingDirectory)
        {
            if (!await _lernaService.IsInstalled())
            {
                // The exception leaves ResolvePackages and is turned into a status and message by
                // the catch blocks of the public method that called it.
                throw new PrerequisiteException("Lerna is not installed", ResolvingModuleType.Npm, DependencyResolverStatus.LernaNotAvailable);
            }

            _logger.Info($"Bootstrapping the Lerna project in {workingDirectory}");
            // The hoist flag comes from the scan arguments read in the constructor.
            await _lernaService.RunBootstrapCommand(workingDirectory, _scanArguments.ShouldUseHoistFlagWhenUseLerna);
        }

        /// <summary>
        /// The lock file of the Lerna root above a package: a hoisted bootstrap installs the
        /// packages' dependencies there. In CI mode Lerna installs them with --no-save, and only
        /// npm's hidden lock file in node_modules lists them. Null outside a Lerna project or
        /// without either lock file.
        /// </summary>
        private async Task<Dictionary<string, PackageLockDependency>> ReadLernaRootTree(string baseDirectory, string workingDirectory)
        {
            var lernaRoot = NpmFiles.FindLernaRoot(_fileSystem, workingDirectory, baseDirectory);
            if (lernaRoot == null)
            {
                return null;
            }

            // Candidates are tried in order and FirstOrDefault stops at the first that exists, so
            // a root with both the ordinary and the hidden lock file is read from the ordinary
            // one.
            var rootLockFilePath = new[] { NpmFiles.LockFileName, NpmFiles.HiddenLockFileName }
                .Select(fileName => Path.Combine(lernaRoot, fileName))
                .FirstOrDefault(_fileSystem.FileExists);
            // Only the "dependencies" map is kept; the root manifest's own lists are not walked,
            // so root packages enter the result only when a package's walk reaches them.
            return rootLockFilePath == null
                ? null
                : PackageLockReader.Read(await _fileSystem.ReadFileAsync(rootLockFilePath)).Dependencies;
        }
    }
}
