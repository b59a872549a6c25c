using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Pip
{
    /// <summary>
    /// Builds per-file resolve options, choosing Python versions from the per-folder mapping in the
    /// scan arguments or the default order.
    /// </summary>
    public sealed class PipResolveOptionsAnalyzer : IResolveOptionsAnalyzer
    {
        public const string RootConfigProjectPath = ".";

        public const string ProjectPathConfigWildCard = "*";

        // The only valid separator for the project relative path here.
        private const char ProjectPathConfigSeparator = '/';

        private const string PipRecursiveFileOption = "-r";

        private readonly IFileSystem _fileSystem;

        public PipResolveOptionsAnalyzer(IFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        /// <summary>
        /// Files referenced through "-r" are added as well, each with its own options, but are not
        /// added twice when they already matched the scan pattern.
        /// </summary>
        public Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths,
            string baseDirectory,
            IScanArguments scanArguments)
        {
            var configs = new DependencyResolutionConfiguration();

            var referencedFiles = new List<string>();

            var matchingFiles = relativeFilePaths.Where(p => PipResolutionConfiguration.PipRequirementsScanPattern.IsMatchingAnyPattern(p));
            foreach(var relativeFilePath in matchingFiles)
            {
                AddToDependencyResolutionConfiguration(relativeFilePath, scanArguments, configs);
                referencedFiles.AddRange(
                    CheckForReferencedFiles(relativeFilePath, baseDirectory));
            }

            // Determine the unique file collection from the referenced files with matching file pattern and those which do not exist in the original collection of relative file paths
            referencedFiles = referencedFiles
                .Distinct()
                .Where(f => !matchingFiles.Contains(f))
                .ToList();

            foreach (var path in referencedFiles)
            {
                AddToDependencyResolutionConfiguration(path, scanArguments, configs);
            }

            return configs.ToTask();
        }

        private static bool FindWildCardConfig(string configProjectPath,
            IReadOnlyDictionary<string, PythonVersion> projectRelativePathsToPythonVersionsMapping,
            out PythonVersion configuredValue)
        {
            configuredValue = PythonVersion.Unknown;

            while (configProjectPath != RootConfigProjectPath)
            {
                if (projectRelativePathsToPythonVersionsMapping.TryGetValue(configProjectPath + ProjectPathConfigSeparator + ProjectPathConfigWildCard, out var value))
                {
                    configuredValue = value;
                    return true;
                }

                configProjectPath = GetParentDirectoryNameInConfig(configProjectPath);
            }

            if (configProjectPath == RootConfigProjectPath &&
                projectRelativePathsToPythonVersionsMapping.TryGetValue(ProjectPathConfigWildCard, out var rootWildcardValue))
            {
                configuredValue = rootWildcardValue;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the part before the last '/', or "." for a top-level path. For "a/b/req.txt" it
        /// gives "a/b"; for "req.txt" it gives ".".
        /// </summary>
        private static string GetParentDirectoryNameInConfig(string path)
        {
            var lastIndex = path.LastIndexOf(ProjectPathConfigSeparator);
            var directoryName = lastIndex < 0 ? string.Empty : path.Substring(0, lastIndex);

            if (string.IsNullOrEmpty(directoryName))
            {
                directoryName = RootConfigProjectPath;
            }

            return directoryName;
        }

        private static void AddToDependencyResolutionConfiguration(
            string path,
            IScanArguments scanArguments,
            DependencyResolutionConfiguration config)
        {
            var defaultVersionsByPriority = PipResolveOptions.DefaultVersionsByPriority;
            var directoryName = GetParentDirectoryNameInConfig(path);

            // An exact folder key wins over wildcards, and a configured folder gets exactly one
            // version with no fallback.
            IEnumerable<PythonVersion> versionsByPriority =
                scanArguments.ProjectRelativePathsToPythonVersionsMapping.TryGetValue(directoryName, out var value) ||
                FindWildCardConfig(directoryName, scanArguments.ProjectRelativePathsToPythonVersionsMapping, out value)
                    ? new[]
                    {
                        value
                    }
                    : defaultVersionsByPriority;

            // Add throws on a duplicate path, which is why referenced files are deduplicated
            // first.
            config.FileResolveConfigurations.Add(path, new PipResolveOptions { VersionsByPriority = versionsByPriority });
        }

        /// <summary>
        /// Check for "-r" option in the already located Python requirements txt files to locate the files those are being referenced in the root python requirements txt file.
        /// </summary>
        /// <remarks>
        /// This method will go recursively through all the root python requirements txt files to locate all the reference files in the structure.
        /// </remarks>
        /// <param name="relativeFilePath">Relative path of the file</param>
        /// <param name="baseDirectory">Project repository absolute path</param>
        /// <returns>Collection of the Python requirements txt file path which are being referenced in the root requirements txt file</returns>
        private ICollection<string> CheckForReferencedFiles(string relativeFilePath, string baseDirectory, ICollection<string> referencedFileCollection = null)
        {
            referencedFileCollection = referencedFileCollection ?? new List<string>();
            var path = Path.Combine(baseDirectory, relativeFilePath);
            var fileContent = _fileSystem.ReadFile(path);
            var lines = fileContent.Split(new[] { "\r\n", "\n", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToList();

            foreach (var line in lines)
            {
                var referenceFile = line.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                // Only lines of the form "-r <path>" with a space are followed; forms like
                // "-rfile" or "--requirement" are not.
                if (referenceFile.Length > 1 && PipRecursiveFileOption.Equals(referenceFile[0]))
                {
                    // The file path will be relative to the root python requirements txt directory
                    var directoryName = GetParentDirectoryNameInConfig(relativeFilePath);
                    // "." and ".." segments are folded, so the path compares equal to the scanned
                    // relative paths and a file reached again through another route is known.
                    var filePath = Path.GetRelativePath(baseDirectory, Path.GetFullPath(Path.Combine(baseDirectory, directoryName, referenceFile[1])))
                        .Replace(Path.DirectorySeparatorChar, ProjectPathConfigSeparator);
                    if (referencedFileCollection.Contains(filePath))
                    {
                        continue;
                    }
                    referencedFileCollection.Add(filePath);
                    // Files already collected are skipped above, so files that reference each other
                    // are visited once.
                    referencedFileCollection = CheckForReferencedFiles(filePath, baseDirectory, referencedFileCollection);
                }
            }

            return referencedFileCollection;
        }
    }
}
