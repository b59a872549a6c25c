/*
 * Resolves the Yarn dependencies of one package manifest and reports them either as a result
 * object it builds itself or through a shared dependency-resolution service. Both public entry
 * points follow the same order: check that Yarn is installed, write any configured proxies into a
 * Yarn configuration file, resolve from the manifest's directory, then restore that file in a
 * finally block. Resolution reads an existing lock file directly unless partial results are
 * requested, and otherwise goes through an installation path. Failures are caught and turned into
 * a status and message on the result rather than propagated.
 */
using Peldera.Infra;
using Peldera.Logging;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Npm.Util;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Yarn.DependencyProvider;
using Peldera.SourceResolver.Yarn.Proxy;
using Peldera.SourceResolver.Yarn.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Yarn
{
    public sealed partial class YarnDependencyResolver : IDependencyResolver
    {
        private static readonly IExtendedLogger Logger = Peldera.Logging.Logger.LogManager.GetCurrentClassLogger();

        private readonly IFileSystem _fileSystem;
        private readonly IYarnService _yarnService;
        private readonly IScanArguments _scanArguments;
        private readonly IYarnFallbackService _yarnFallbackService;
        private readonly IYarnDependenciesProvider _yarnDependenciesProvider;
        private readonly IDependencyResolutionService _dependencyResolutionService;
        private readonly IYarnProxyBuilder _proxyBuilder;

        public YarnDependencyResolver(
            IYarnDependenciesProvider yarnDependenciesProvider,
            IYarnService yarnService,
            IYarnFallbackService yarnFallbackService,
            IScanArgumentsProvider scanArgumentsProvider,
            IFileSystem fileSystem,
            IDependencyResolutionService dependencyResolutionService,
            IYarnProxyBuilder proxyBuilder)
        {
            _fileSystem = fileSystem;
            _yarnService = yarnService;
            // Scan arguments are read once here, so the proxy list and the partial-results flag
            // stay fixed for the life of this resolver.
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _yarnFallbackService = yarnFallbackService;
            _yarnDependenciesProvider = yarnDependenciesProvider;
            _dependencyResolutionService = dependencyResolutionService;
            _proxyBuilder = proxyBuilder;
        }

        public async Task<DependencyResolutionResult> ResolveDependencies(string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions,
            IScanMetadataCollectionScope scope)
        {
            Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
            Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);

            using (var commandScope = scope.StartNewScope(nameof(YarnDependencyResolver)))
            {
                // For example, base "/repo" and relative path "web/package.json" give
                // "/repo/web/package.json", so the manifest directory is "/repo/web".
                var filePath = Path.Combine(baseDirectory, relativeFilePath);
                string fileDirectory = Path.GetDirectoryName(filePath) ?? string.Empty;
                string oldFileContent = string.Empty;
                // Found before any proxy is written, so an existing file's content can be captured
                // and later restored.
                string yarnrcFile = GetYarnrcFile(baseDirectory, fileDirectory);

                // Starts as CannotResolveFile, so any early return reports that status unless the
                // try block below overwrites it.
                DependencyResolutionResultV1 dependencyResolutionResultNew = new DependencyResolutionResultV1()
                {
                    PackageManagerFile = relativeFilePath,
                    ResolvingModuleType = ResolvingModuleType.Yarn,
                    DependencyResolverStatus = DependencyResolverStatus.CannotResolveFile
                };

                var isInstalled = await _yarnService.IsInstalled();
                // Returns before any configuration file is touched, so there is nothing to restore
                // on this path.
                if (!isInstalled)
                {
                    dependencyResolutionResultNew.DependencyResolverStatus = DependencyResolverStatus.CannotResolveFile;
                    Logger.Error("Yarn package manager is not installed");
                    return dependencyResolutionResultNew;
                }

                if (!_scanArguments.Proxies.IsNullOrEmpty())
                {
                    // With no existing configuration file, a new one is placed beside the manifest
                    // and the saved content stays empty.
                    if (yarnrcFile.IsNullOrEmpty())
                    {
                        yarnrcFile = Path.Combine(fileDirectory, Constants.ConfigurationFileName);
                    }
                    else
                    {
                        // The original text is saved so the finally block can put it back after
                        // the proxy lines are merged in.
                        oldFileContent = await _fileSystem.ReadFileAsync(yarnrcFile);
                    }

                    BuildProxies(yarnrcFile);
                }

                try
                {
                    // The status comes from the resolution path: Success when the lock file is
                    // read directly, otherwise whatever the installation path reports.
                    var (dependencyResolutionStatus, resolveDependencies) = await ResolveDependencies(Path.GetDirectoryName(filePath));
                    dependencyResolutionResultNew.Dependencies.AddRange(resolveDependencies);
                    dependencyResolutionResultNew.DependencyResolverStatus = dependencyResolutionStatus;
                }
                catch (PackageManagerException packageManagerException)
                {
                    packageManagerException.Log(Logger);
                    dependencyResolutionResultNew.DependencyResolverStatus = packageManagerException.Status;
                    dependencyResolutionResultNew.Message = "Yarn package manager failed - " + packageManagerException.Message;
                }
                catch (Exception e)
                {
                    Logger.Error($"Exception was thrown while trying to resolve file {relativeFilePath} with Resolver {typeof(YarnDependencyResolver)}", e);
                    dependencyResolutionResultNew.DependencyResolverStatus = DependencyResolverStatus.Failed;
                    dependencyResolutionResultNew.Message = "YarnDependencyResolver failed - " + e.Message;
                }
                finally
                {
                    // Runs on success and on either caught failure, so proxy edits do not outlive
                    // this call; the check mirrors the one that wrote them.
                    if (!(_scanArguments.Proxies.IsNullOrEmpty()))
                    {
                        _fileSystem.RestoreContent(yarnrcFile, oldFileContent);
                    }
                }
                
                return dependencyResolutionResultNew;
            }
            
        }

        /// <summary>
        /// Same flow as ResolveDependencies, but results are written into the shared resolution
        /// service and the returned value comes from EndDependencyResolution.
        /// </summary>
        public async Task<DependencyResolutionResult> ResolveDependenciesNewTree(IScanMetadataCollectionScope scope,
            ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
        {
            Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
            Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);
            using (var commandScope = scope.StartNewScope(nameof(YarnDependencyResolver)))
            {
                // The service is a shared field, so state from an earlier call is cleared before
                // the file, module type and starting status are set.
                _dependencyResolutionService.ResetDependencyResolution();

                var filePath = Path.Combine(baseDirectory, relativeFilePath);
                _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
                _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Yarn);
                // CannotResolveFile is the default outcome, kept if Yarn is missing or nothing
                // later changes it.
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.CannotResolveFile);

                string fileDirectory = Path.GetDirectoryName(filePath) ?? string.Empty;
                string oldFileContent = string.Empty;
                string yarnrcFile = GetYarnrcFile(baseDirectory, fileDirectory);

                var isInstalled = await _yarnService.IsInstalled();
                if (!isInstalled)
                {
                    Logger.Error("Yarn package manager is not installed");
                    // Even the not-installed path ends the resolution, so the service returns what
                    // was set so far.
                    return _dependencyResolutionService.EndDependencyResolution();
                }

                if (!_scanArguments.Proxies.IsNullOrEmpty())
                {
                    if (yarnrcFile.IsNullOrEmpty())
                    {
                        yarnrcFile = Path.Combine(fileDirectory, Constants.ConfigurationFileName);
                    }
                    else
                    {
                        oldFileContent = await _fileSystem.ReadFileAsync(yarnrcFile);
                    }

                    BuildProxies(yarnrcFile);
                }

                try
                {
                    // Dependencies and status are written into the service by this call, so there
                    // is no return value to copy.
                    await ResolveDependencies(_dependencyResolutionService, Path.GetDirectoryName(filePath));
                }
                catch (PackageManagerException packageManagerException)
                {
                    packageManagerException.Log(Logger);
                    _dependencyResolutionService.SetDependencyResolverStatus(packageManagerException.Status);
                    _dependencyResolutionService.SetMessage("Yarn package manager failed - " + packageManagerException.Message);
                }
                catch (Exception e)
                {
                    Logger.Error($"Exception was thrown while trying to resolve file {relativeFilePath} with Resolver {typeof(YarnDependencyResolver)}", e);
                    _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
                    _dependencyResolutionService.SetMessage("YarnDependencyResolver failed - " + e.Message);
                }
                finally
                {
                    // Restores the configuration file whether resolution succeeded or threw a
                    // caught exception.
                    if (!(_scanArguments.Proxies.IsNullOrEmpty()))
                    {
                        _fileSystem.RestoreContent(yarnrcFile, oldFileContent);
                    }
                }

                return _dependencyResolutionService.EndDependencyResolution();
            }
        }

        /// <summary>
        /// Picks between reading the lock file and the installation path, based on whether the lock
        /// file exists in the working directory.
        /// </summary>
        private async Task<(DependencyResolverStatus, IEnumerable<ResolvedDependencyV1>)> ResolveDependencies(string workingDirectory)
        {
            var lockFilePath = Path.Combine(workingDirectory, Constants.LockFileName);

            // An existing lock file is trusted only when partial results are not requested;
            // otherwise the installation path runs even if the file is present.
            if (File.Exists(lockFilePath) && !_scanArguments.ShouldResolvePartialResults)
            {
                // ToList forces the parse now, so a parse error is thrown inside the caller's try
                // block rather than during later enumeration.
                return (DependencyResolverStatus.Success, _yarnDependenciesProvider.ParseYarnLockFile(workingDirectory).ToList());
            }

            return await ResolveDependenciesWithInstallation(workingDirectory, lockFilePath);
        }

        private async Task<IEnumerable<ResolvedDependencyV1>> TryResolveDependencies(string workingDirectory)
        {
            // The build command runs first, and the lock file is parsed afterwards so the results
            // reflect the directory after that run.
            await _yarnService.RunBuildCommand(workingDirectory, false);
            return _yarnDependenciesProvider.ParseYarnLockFile(workingDirectory).ToList();
        }

        /// <summary>
        /// Applied to the manifest's package.json and its workspaces, dev dependencies included. The
        /// lock file is then parsed in the same way as on the normal path.
        /// </summary>
        private async Task<IEnumerable<ResolvedDependencyV1>> UseFallbackSystem(string workingDirectory)
        {
            Logger.Info($"{nameof(YarnDependencyResolver)} could not resolve {workingDirectory} in standard way, working with fallback logic");
            // Dev dependencies are kept, since ignoreDevDependencies is false.
            await _yarnFallbackService.ApplyFallbackSystem(Path.Combine(workingDirectory, Constants.ManifestFileName), ignoreDevDependencies: false);
            return _yarnDependenciesProvider.ParseYarnLockFile(workingDirectory).ToList();
        }

        /// <param name="dependencyResolutionService">Зависимости записать сюда</param>
        private async Task ResolveDependencies(IDependencyResolutionService dependencyResolutionService, string workingDirectory)
        {
            // Same choice as the tuple-returning overload, but status and dependencies are written
            // into the given service.
            var lockFilePath = Path.Combine(workingDirectory, Constants.LockFileName);

            if (File.Exists(lockFilePath) && !_scanArguments.ShouldResolvePartialResults)
            {
                // The status is set before parsing, so if the parse throws, the caller's catch
                // blocks overwrite it with a failure status.
                dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Success);
                _yarnDependenciesProvider.ParseYarnLockFile(dependencyResolutionService, workingDirectory);
                return;
            }

            await ResolveDependenciesWithInstallation(dependencyResolutionService, workingDirectory, lockFilePath);
        }

        /// <summary>
        /// Merges proxy settings taken from the scan arguments into the given Yarn configuration
        /// file, creating the file if it does not exist.
        /// </summary>
        private void BuildProxies(string yarnrcFile)
        {
            (string proxy, string httpsProxy) = _proxyBuilder.GetProxy(_scanArguments.Proxies);
            // If the proxy builder yields neither address, the file is not created or changed, and
            // the caller's restore step still runs.
            if (string.IsNullOrEmpty(proxy) && string.IsNullOrEmpty(httpsProxy))
            {
                return;
            }

            var proxyStrings = new List<string>();
            if (!string.IsNullOrEmpty(proxy))
            {
                proxyStrings.Add($"proxy \"{proxy}\"");
            }

            if (!string.IsNullOrEmpty(httpsProxy))
            {
                proxyStrings.Add($"https-proxy \"{httpsProxy}\"");
            }

            // A new file holds only the proxy lines, one per line.
            if (!_fileSystem.FileExists(yarnrcFile))
            {
                _fileSystem.WriteFile(yarnrcFile, string.Join(Environment.NewLine, proxyStrings.ToArray()));
                return;
            }

            // Blank lines are dropped, and any line containing "proxy " is removed, which covers
            // both proxy and https-proxy entries, so earlier settings are replaced rather than
            // duplicated.
            var currentContent = _fileSystem.ReadFile(yarnrcFile)
                .Split(new[] { "\r\n", "\n", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                .Where(line => !line.Contains("proxy "));
            // Kept lines keep their order and the new proxy lines go at the end; e.g. lines
            // "registry ..." and "proxy \"old\"" become "registry ..." followed by the new proxy
            // line.
            var newContent = currentContent.Concat(proxyStrings);
            _fileSystem.WriteFile(yarnrcFile, string.Join(Environment.NewLine, newContent.ToArray()));
        }

        /// <summary>
        /// The configuration file in the base directory takes precedence over one beside the
        /// manifest; an empty string means neither exists.
        /// </summary>
        private string GetYarnrcFile(string baseDirectory, string manifestFileLocation)
        {
            var appYarnrcFile = Path.Combine(baseDirectory, Constants.ConfigurationFileName);
            if (_fileSystem.FileExists(appYarnrcFile))
            {
                return appYarnrcFile;
            }

            var projectYarnrcFile = Path.Combine(manifestFileLocation, Constants.ConfigurationFileName);
            if (_fileSystem.FileExists(projectYarnrcFile))
            {
                return projectYarnrcFile;
            }
            return string.Empty;
        }
    }
}
