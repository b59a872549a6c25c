/*
 * Resolves the dependencies of a Gradle build file by running Gradle through a service and turning
 * the text-tree rows it prints into dependency results, either written into a result object or
 * pushed into a shared dependency resolution service. Both paths first record the build file's
 * original text, rewrite the file with a preprocessor, check that Gradle can run, and write every
 * recorded file back once resolution ends, even if it throws. When partial results are allowed and
 * the standard run fails, the module build files are recorded too, a fallback project is generated
 * in the same directory, and Gradle runs once more. Recording has to happen before any rewrite,
 * because restoring only covers files that are in the dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autofac.Features.Indexed;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Infra;
using Peldera.SourceResolver.Gradle.Fallback;
using Peldera.SourceResolver.Gradle.Models;
using Peldera.SourceResolver.Gradle.PreProcessors;
using Peldera.SourceResolver.Gradle.Services;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;

namespace Peldera.SourceResolver.Gradle
{
    /// <summary>
    /// Supports two result shapes: ResolveDependencies fills a DependencyResolutionResultV1
    /// directly, and ResolveDependenciesNewTree drives the injected resolution service and returns
    /// whatever it ends with.
    /// </summary>
    public sealed class GradleDependencyResolver : IDependencyResolver
    {
        /// <summary>
        /// Holds state across one new-tree resolution, from ResetDependencyResolution to
        /// EndDependencyResolution, so calls on that path must not overlap on the same instance.
        /// </summary>
        private readonly IDependencyResolutionService _dependencyResolutionService;
        private readonly IGradleService _gradleService;
        private readonly IGradleFallbackService _fallbackService;
        private readonly IScanArguments _scanArguments;
        private readonly IPreProcessor _deprecatedMethodsPreProcessor;
        private readonly IGradleSettingsFileReader _settingsFileReader;
        private readonly IExtendedLogger _logger;

        public GradleDependencyResolver(IGradleService gradleService, IGradleFallbackService fallbackService, IIndex<string, IPreProcessor> preProcessors, IScanArgumentsProvider scanArgumentsProvider, 
            IDependencyResolutionService dependencyResolutionService, IGradleSettingsFileReader settingsFileReader, IExtendedLogger logger)
        {
            _gradleService = gradleService;
            _fallbackService = fallbackService;
            // Fetched once here and reused by every call; only ShouldResolvePartialResults is
            // read, and it decides whether the fallback is tried.
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            // Looked up by key in the Autofac index, so building this resolver depends on a
            // preprocessor being registered under that exact key.
            _deprecatedMethodsPreProcessor = preProcessors["DeprecatedMethodsPreProcessor"];
            _dependencyResolutionService = dependencyResolutionService;
            _settingsFileReader = settingsFileReader;
            _logger = logger;
        }

        /// <summary>
        /// Resolves by running Gradle at most twice: the standard run, then one fallback run if the
        /// first reports ErrorWhileResolving or FailedToResolve and partial results are allowed.
        /// </summary>
        public async Task<DependencyResolutionResult> ResolveDependencies(string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions, IScanMetadataCollectionScope scope)
        {
            using var internalScope = scope.StartNewScope(nameof(GradleDependencyResolver));

            Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
            Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);
            // The cast below relies on this check; any other options type stops resolution before
            // any file is read or changed.
            Ensure.That($"Must be of type {typeof(GradleResolveOptions)}", resolveOptions is GradleResolveOptions);
            var fullFilePath = Path.Combine(baseDirectory, relativeFilePath);

            var gradleResolveOptions = (GradleResolveOptions) resolveOptions;
            var useGradleWrapper = gradleResolveOptions.UseGradleWrapper;
            var modules = gradleResolveOptions.Modules;
            var ignoreFailedPackages = gradleResolveOptions.IgnoreFailedPackages;

            // Maps each full file path to its original text; the finally block writes every entry
            // back, so only recorded files are restored.
            var originalContentOfFiles = new Dictionary<string, string>();
            // Recording happens before the rewrite, so the unmodified text is what gets restored;
            // a missing build file is not recorded and not rewritten.
            KeepBuildFile(originalContentOfFiles, fullFilePath);

            if (originalContentOfFiles.TryGetValue(fullFilePath, out var fileContent))
                ChangeTasksToUseDoLast(fullFilePath, fileContent);

            try
            {
                var workingDirectory = Path.GetDirectoryName(fullFilePath);
                var result = await TryResolveDependencies(relativeFilePath, useGradleWrapper, workingDirectory, ignoreFailedPackages, modules);
                var resolutionFailed = result.DependencyResolverStatus is DependencyResolverStatus.ErrorWhileResolving or DependencyResolverStatus.FailedToResolve;
                // The fallback runs only when partial results are allowed and the first attempt
                // failed: ErrorWhileResolving, or FailedToResolve from a failed Gradle run. A
                // missing build tool returns ToDependencyResolverThirdPartyServiceFailed and so
                // never triggers a retry.
                if (_scanArguments.ShouldResolvePartialResults && resolutionFailed)
                {
                    _logger.Info("GradleDependencyResolver could not resolve in standard way, working with fallback logic");
                    // Module build files are recorded only on this path, right before the fallback
                    // project is generated, so they are restored by the same finally block as the
                    // build file.
                    KeepModuleFiles(originalContentOfFiles, workingDirectory, modules);
                    _fallbackService.GenerateFallbackProject(workingDirectory, modules);
                    result = await TryResolveDependencies(relativeFilePath, useGradleWrapper, workingDirectory, ignoreFailedPackages, modules);
                    // After a fallback run, ResolvedWithWarnings is reported as ResolvedSucceeded;
                    // every other status, failures included, is passed through unchanged.
                    result.DependencyResolverStatus = result.DependencyResolverStatus == DependencyResolverStatus.ResolvedWithWarnings
                        ? DependencyResolverStatus.ResolvedSucceeded
                        : result.DependencyResolverStatus;
                }
                else if (resolutionFailed)
                {
                    _logger.Error("GradleDependencyResolver failed.", null);
                }

                return result;
            }
            finally
            {
                // Runs on success, failure and exception alike, putting back the original text of
                // the build file and of any module files recorded for the fallback.
                foreach (var (fileName, content) in originalContentOfFiles)
                    await File.WriteAllTextAsync(fileName, content);
            }
        }

        /// <summary>
        /// Prepares the same rewrite as ResolveDependencies but returns the task without awaiting
        /// it; the restore of recorded files happens inside TryResolveDependenciesNewTree, on both
        /// its early-return and normal paths.
        /// </summary>
        public Task<DependencyResolutionResult> ResolveDependenciesNewTree(IScanMetadataCollectionScope scope, ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
        {
            using var internalScope = scope.StartNewScope(nameof(GradleDependencyResolver));

            Ensure.NotNullOrWhitespace(nameof(baseDirectory), baseDirectory);
            Ensure.NotNullOrWhitespace(nameof(relativeFilePath), relativeFilePath);
            Ensure.That($"Must be of type {typeof(GradleResolveOptions)}", resolveOptions is GradleResolveOptions);
            var gradleResolveOptions = (GradleResolveOptions) resolveOptions;
            var useGradleWrapper = gradleResolveOptions.UseGradleWrapper;
            var modules = gradleResolveOptions.Modules;
            var ignoreFailedPackages = gradleResolveOptions.IgnoreFailedPackages;

            // This dictionary is passed down so the fallback can add module files to it and every
            // later restore writes them back too.
            var originalContentOfFiles = new Dictionary<string, string>();
            var fullFilePath = Path.Combine(baseDirectory, relativeFilePath);
            KeepBuildFile(originalContentOfFiles, fullFilePath);

            if (originalContentOfFiles.TryGetValue(fullFilePath, out var fileContent))
                ChangeTasksToUseDoLast(fullFilePath, fileContent);

            var workingDirectory = Path.GetDirectoryName(fullFilePath);
            
            return TryResolveDependenciesNewTree(relativeFilePath, useGradleWrapper, workingDirectory, ignoreFailedPackages, modules, originalContentOfFiles);
        }

        /// <summary>
        /// Builds the V1 result: checks that Gradle is installed, collects root and module rows,
        /// converts them into a tree, and maps the outcome or any exception onto the result's
        /// status and message.
        /// </summary>
        private async Task<DependencyResolutionResult> TryResolveDependencies(string relativeFilePath, bool useGradleWrapper, string workingDirectory, bool ignoreFailedPackages, IEnumerable<string> modules)
        {
            var dependencyResolutionResult = await CheckPreRequisites(workingDirectory, relativeFilePath, useGradleWrapper);
            // CheckPreRequisites is called in its V1 mode here, so the type test only binds the
            // result; the status test catches a Gradle install that was not found.
            if (dependencyResolutionResult is not DependencyResolutionResultV1 result || result.DependencyResolverStatus == DependencyResolverStatus.ToDependencyResolverThirdPartyServiceFailed)
            {
                _logger.Error("Gradle package manager is not installed", null);
                return dependencyResolutionResult;
            }


            try
            {
                // The service returns the root project's text-tree rows and whether they are only
                // a partial result.
                var (rootPackageTree, isPartialResult) = await _gradleService.ResolveDependencies(workingDirectory, ignoreFailedPackages, useGradleWrapper);
                var allSucceeded = !isPartialResult;
                var gradleTextTreeRows = rootPackageTree.ToList();

                // Each module is resolved by its own Gradle call, and its rows are appended after
                // the root rows so one tree is built from all of them.
                foreach (var module in modules)
                {
                    var (moduleRows, moduleIsPartial) = await _gradleService.ResolveModuleDependencies(workingDirectory, module, ignoreFailedPackages, useGradleWrapper);
                    if (moduleRows.IsNullOrEmpty())
                        _logger.Info($"Resolved 0 dependencies for module {module}");
                    gradleTextTreeRows.AddRange(moduleRows);
                    allSucceeded |= !moduleIsPartial;
                }

                // With no rows at all, no tree is built and Dependencies keeps whatever the result
                // was created with.
                if (!gradleTextTreeRows.IsNullOrEmpty())
                    result.Dependencies.AddRange(TextTreeDependencyResolver<IGradleTextTreeRow>.ResolveTreeDependencies(gradleTextTreeRows));

                result.DependencyResolverStatus = allSucceeded ? DependencyResolverStatus.ResolvedSucceeded : DependencyResolverStatus.ResolvedWithWarnings;
            }
            catch (PackageManagerException e)
            {
                e.Log(_logger);
                result.DependencyResolverStatus = e.Status;
                result.Message = $"Gradle package manager failed - {e.Message}";
            }
            catch (Exception e)
            {
                _logger.Error("GradleDependencyResolver failed.", e);
                result.DependencyResolverStatus = DependencyResolverStatus.ErrorWhileResolving;
                result.Message = $"GradleDependencyResolver failed - {e.Message}";
            }

            return result;
        }

        /// <summary>
        /// Builds the result through the shared resolution service instead of a result object; the
        /// service's EndDependencyResolution output is the return value unless Gradle is not
        /// installed.
        /// </summary>
        private async Task<DependencyResolutionResult> TryResolveDependenciesNewTree(string relativeFilePath, bool useGradleWrapper, string workingDirectory, bool ignoreFailedPackages, IEnumerable<string> modules, Dictionary<string, string> originalContentOfFiles)
        {
            // Resets the service first so nothing from an earlier resolution leaks into this one,
            // then sets the file, module type and a failure status that stays in place until a
            // later step replaces it.
            _dependencyResolutionService.ResetDependencyResolution();
            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Library);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.ToDependencyResolverThirdPartyServiceFailed);

            var dependencyResolutionResult = await CheckPreRequisites(workingDirectory, relativeFilePath, useGradleWrapper, false);
            // CheckPreRequisites is called with v1 false, so it returns a V2 result; that object
            // is returned as is when Gradle cannot be found.
            if (dependencyResolutionResult is not DependencyResolutionResultV2 result || result.DependencyResolverStatus == DependencyResolverStatus.ToDependencyResolverThirdPartyServiceFailed)
            {
                _logger.Error("Gradle package manager is not installed", null);
                // This early return skips the finally block below, so the preprocessor's rewrite
                // of the build file is undone here instead.
                foreach (var (fileName, content) in originalContentOfFiles)
                    await File.WriteAllTextAsync(fileName, content);
                return dependencyResolutionResult;
            }


            try
            {
                // The fallback, when taken, happens inside GenerateDependencyTree, so the rows and
                // partial flag here come from whichever run returned.
                var (rootPackageTree, isPartialResult) = await GenerateDependencyTree(workingDirectory, ignoreFailedPackages, useGradleWrapper, modules, originalContentOfFiles);

                // Builds the tree straight into the resolution service, not into a returned
                // collection.
                TextTreeDependencyResolverV2<IGradleTextTreeRow>.ResolveTreeDependencies(rootPackageTree, _dependencyResolutionService);

                var resolutionStatus = isPartialResult ? DependencyResolverStatus.ResolvedWithWarnings : DependencyResolverStatus.ResolvedSucceeded;

                _dependencyResolutionService.SetDependencyResolverStatus(resolutionStatus);
            }
            catch (PackageManagerException e)
            {
                e.Log(_logger);
                _dependencyResolutionService.SetDependencyResolverStatus(e.Status);
                _dependencyResolutionService.SetMessage($"Gradle package manager failed - {e.Message}");
            }
            catch (Exception e)
            {
                _logger.Error("GradleDependencyResolver failed.", e);
                _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.ErrorWhileResolving);
                _dependencyResolutionService.SetMessage($"GradleDependencyResolver failed - {e.Message}");
            }
            finally
            {
                // Also covers module files recorded by a fallback; TryToFallback has already
                // restored them, and writing the same text again leaves them unchanged.
                foreach (var (fileName, content) in originalContentOfFiles)
                    await File.WriteAllTextAsync(fileName, content);
            }

            // Whatever status and message were last set above are part of the final result.
            return _dependencyResolutionService.EndDependencyResolution();
        }

        /// <summary>
        /// isFallback is false on the first call and true only when TryToFallback calls it, which
        /// keeps the fallback from starting a second time.
        /// </summary>
        private async Task<DependencyServiceResolutionResult<IGradleTextTreeRow>> GenerateDependencyTree(string workingDirectory, bool ignoreFailedPackages, bool useGradleWrapper, IEnumerable<string> modules, Dictionary<string, string> originalContentOfFiles, bool isFallback = false)
        {
            // Collects root and module rows without touching the result object, so the caller
            // decides how the rows are turned into a tree. A failed first run, with partial
            // results allowed, is retried once on the fallback project, as ResolveDependencies does.
            try
            {
                var (rootPackageTree, isPartialResult) = await _gradleService.ResolveDependencies(workingDirectory, ignoreFailedPackages, useGradleWrapper);
                var allSucceeded = !isPartialResult;
                var gradleTextTreeRows = rootPackageTree.ToList();

                foreach (var module in modules)
                {
                    var (moduleRows, moduleIsPartial) = await _gradleService.ResolveModuleDependencies(workingDirectory, module, ignoreFailedPackages, useGradleWrapper);
                    if (moduleRows.IsNullOrEmpty())
                        _logger.Info($"Resolved 0 dependencies for module {module}");
                    gradleTextTreeRows.AddRange(moduleRows);
                    allSucceeded |= !moduleIsPartial;
                }

                return new DependencyServiceResolutionResult<IGradleTextTreeRow> { Dependencies = gradleTextTreeRows, IsPartialResult = !allSucceeded };
            }
            catch (Exception e) when (!isFallback && _scanArguments.ShouldResolvePartialResults
                && (e is not PackageManagerException || e is PackageManagerException { Status: DependencyResolverStatus.FailedToResolve }))
            {
                _logger.Info("GradleDependencyResolver could not resolve in standard way, working with fallback logic");
                // If the fallback run fails too, its exception is not caught here because
                // isFallback is true, so it reaches TryResolveDependenciesNewTree's handlers.
                return await TryToFallback(workingDirectory, ignoreFailedPackages, useGradleWrapper, modules, originalContentOfFiles);
            }
        }

        /// <summary>
        /// Records the module files, generates the fallback project, and reruns tree generation in
        /// fallback mode, restoring every recorded file whether or not the rerun succeeds.
        /// </summary>
        private async Task<DependencyServiceResolutionResult<IGradleTextTreeRow>> TryToFallback(string workingDirectory, bool ignoreFailedPackages, bool useGradleWrapper, IEnumerable<string> modules, Dictionary<string, string> originalContentOfFiles)
        {
            try
            {
                KeepModuleFiles(originalContentOfFiles, workingDirectory, modules);
                _fallbackService.GenerateFallbackProject(workingDirectory, modules);
                return await GenerateDependencyTree(workingDirectory, ignoreFailedPackages, useGradleWrapper, modules, originalContentOfFiles, true);
            }
            finally
            {
                // Restores the build file as well as the module files, since all of them share the
                // one dictionary.
                foreach (var (fileName, content) in originalContentOfFiles)
                    await File.WriteAllTextAsync(fileName, content);
            }
        }

        /// <summary>
        /// The text written here is the preprocessor's output; the original was recorded earlier,
        /// so this change is undone by the restore.
        /// </summary>
        private void ChangeTasksToUseDoLast(string path, string fileContent)
        {
            fileContent = _deprecatedMethodsPreProcessor.PreProcess(fileContent);

            // An empty or null preprocessor result leaves the build file as it was on disk.
            if (!fileContent.IsNullOrEmpty())
                File.WriteAllText(path, fileContent);
        }

        /// <summary>
        /// Uses Dictionary.Add, so recording the same path twice throws instead of overwriting the
        /// first saved text.
        /// </summary>
        private void KeepBuildFile(IDictionary<string, string> originalFiles, string fullFilePath)
        {
            if (!string.IsNullOrEmpty(fullFilePath) && File.Exists(fullFilePath))
                originalFiles.Add(fullFilePath, File.ReadAllText(fullFilePath));
        }

        /// <summary>
        /// Finds each module's build file from its colon-separated path, using the default manifest
        /// name first and the name given in the settings file otherwise, and saves its current
        /// text.
        /// </summary>
        private void KeepModuleFiles(IDictionary<string, string> originalFiles, string workingDirectory, IEnumerable<string> modules)
        {
            foreach (var module in modules)
            {
                var fullModuleFile = new List<string>
                {
                    workingDirectory
                };
                // Each colon-separated part becomes a directory: for module "libs:net" this gives
                // workingDirectory/libs/net followed by the manifest file name; Path.Combine skips
                // the empty part left by a leading colon, as in ":app".
                fullModuleFile.AddRange(module.Split(':'));
                fullModuleFile.Add(Constants.ManifestFileName);

                var moduleFile = Path.Combine(fullModuleFile.ToArray());

                // When the default manifest file is missing, the module may use a custom build
                // file name declared in the settings file.
                if (!File.Exists(moduleFile))
                {
                    var settingsGradleFile = Path.Combine(workingDirectory, Constants.SettingsFileName);
                    var content = _settingsFileReader.ReadSettingsFileContent(settingsGradleFile);
                    // Reads the settings file from the working directory each time a module needs
                    // it, then asks for the build file name declared for this module.
                    var moduleBuildFileName = _settingsFileReader.GetModuleBuildFileName(content, module);

                    fullModuleFile = new List<string>
                    {
                        workingDirectory
                    };
                    fullModuleFile.AddRange(module.Split(':'));
                    fullModuleFile.Add(moduleBuildFileName);

                    moduleFile = Path.Combine(fullModuleFile.ToArray());
                }


                // File.ReadAllText throws if neither candidate exists, and Add throws on a path
                // already recorded; either exception ends the fallback attempt and is handled by
                // the caller's exception handling.
                originalFiles.Add(moduleFile, File.ReadAllText(moduleFile));
            }

        }

        /// <summary>
        /// Creates a V1 or V2 result marked with the third-party failure status, and changes the
        /// status only if Gradle (or its wrapper, when useGradleWrapper is set) is found in the
        /// working directory.
        /// </summary>
        private async Task<DependencyResolutionResult> CheckPreRequisites(string workingDirectory, string relativeFilePath, bool useGradleWrapper, bool v1 = true)
        {
            DependencyResolutionResult dependencyResolutionResult;
            if (v1)
            {
                dependencyResolutionResult = new DependencyResolutionResultV1(null)
                {
                    PackageManagerFile = relativeFilePath,
                    ResolvingModuleType = ResolvingModuleType.Library,
                    DependencyResolverStatus = DependencyResolverStatus.ToDependencyResolverThirdPartyServiceFailed
                };
            }
            else
            {
                dependencyResolutionResult = new DependencyResolutionResultV2(null, null)
                {
                    PackageManagerFile = relativeFilePath,
                    ResolvingModuleType = ResolvingModuleType.Library,
                    DependencyResolverStatus = DependencyResolverStatus.ToDependencyResolverThirdPartyServiceFailed
                };
            }

            // If Gradle is not found, the failure status set above is what the caller sees and
            // uses to stop without running Gradle.
            if (!await _gradleService.IsInstalled(workingDirectory, useGradleWrapper))
            {
                _logger.Error("Gradle package manager is not installed", null);
                return dependencyResolutionResult;
            }

            // ResolvedWithWarnings here only means Gradle was found; the V1 path replaces it with
            // the real outcome, and the V2 path uses the result only for this check.
            dependencyResolutionResult.DependencyResolverStatus = DependencyResolverStatus.ResolvedWithWarnings;
            return dependencyResolutionResult;
        }
    }
}
