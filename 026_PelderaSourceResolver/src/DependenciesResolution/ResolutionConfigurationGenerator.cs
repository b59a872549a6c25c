/*
 * Turns scanned file metadata into the list of manifest resolving configurations for a scan. The
 * project context, holding the base directory and scan arguments, is read once when the object is
 * built. When scan arguments disable local dependency resolution, an empty list comes back.
 * Otherwise the configuration manager receives the files' relative paths. Each file entry it
 * returns becomes one configuration, carrying that file's resolve options and a flag for whether
 * the exclude patterns match its path. The public method runs this work inside a logging span.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.DependenciesResolution
{
    public sealed class ResolutionConfigurationGenerator : IResolutionConfigurationGenerator
    {
        public ResolutionConfigurationGenerator(
            IDependencyResolutionConfigurationManager configurationManager,
            IProjectContextProvider projectContextProvider, IExtendedLogger logger) {
            // The context is fetched only here, so every later call uses this same instance rather
            // than asking the provider again.
            _context = projectContextProvider.GetProjectContext();
            _configurationManager = configurationManager;
            _logger = logger;
        }

        public Task<IEnumerable<ManifestResolvingConfiguration>> GetConfigurationsForManifestFiles(
            IEnumerable<Infrastructure.ScanMetadata.FileMetadata> files) {
            // Delegates to the private builder inside the logger's CaptureSpanAsync, named after
            // this class with span type "CustomSpan".
            return _logger.CaptureSpanAsync("ResolutionConfigurationGenerator", () =>
                ConstructConfigurationsForManifestFiles(files), "CustomSpan");
        }

        private async Task<IEnumerable<ManifestResolvingConfiguration>> ConstructConfigurationsForManifestFiles(
            IEnumerable<Infrastructure.ScanMetadata.FileMetadata> files) {
            var (baseDirectory, scanArguments) = _context;
            // Returning here skips the configuration manager and also the "no manifest files"
            // warning below.
            if (!scanArguments.ShouldResolveDependenciesLocally) {
                return new List<ManifestResolvingConfiguration>();
            }

            // The files are enumerated once, and only their relative paths go to the manager as an
            // immutable list.
            var configuration = await _configurationManager.GenerateDependencyResolutionConfiguration(
                files.Select(f => f.RelativePath).ToImmutableList(), scanArguments, baseDirectory);
            var result = new List<ManifestResolvingConfiguration>();
            foreach (var (workspaceRelativeFilePath, resolveOptions) in configuration.FileResolveConfigurations) {
                // Excluded files are still added to the result; they are only flagged. A null
                // ExcludePatterns yields false through the ?? fallback, so no file is excluded.
                var manifestResolvingConfiguration = new ManifestResolvingConfiguration(
                    workspaceRelativeFilePath, resolveOptions,
                    scanArguments.ExcludePatterns?.IsMatchingAnyPattern(workspaceRelativeFilePath) ?? false);
                result.Add(manifestResolvingConfiguration);
            }

            // Reached only when resolution is enabled but the manager returned no file entries.
            if (result.Count == 0) {
                _logger.Warning("No manifest files were found to scan!");
            }

            return result;
        }

        private readonly IDependencyResolutionConfigurationManager _configurationManager;
        private readonly IProjectContext _context;
        private readonly IExtendedLogger _logger;
    }
}
