/*
 * Finds the package.json files of the Yarn workspaces listed in a root package.json and reads
 * their text. The workspaces array is pulled from the raw text with a regular expression, and each
 * entry becomes a glob ending in /package.json. A Matcher runs that glob against the working
 * directory. Every matched file that exists and is not blank is added to the result, keyed by the
 * working directory combined with the match path.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Microsoft.Extensions.FileSystemGlobbing;
using Microsoft.Extensions.FileSystemGlobbing.Abstractions;

namespace Peldera.SourceResolver.Yarn.Services
{
    public sealed class WorkspacesCollector : IWorkspacesCollector
    {
        /// <summary>
        /// Matches only the array form "workspaces": [ ... ] and captures everything up to the
        /// first closing bracket.
        /// </summary>
        private const string WorkspacesRegex = "\"workspaces\"\\s*:\\s*\\[(?<workspaces>[^\\]]*)]";

        private readonly IExtendedLogger _logger;
        private readonly IFileSystem _fileSystem;

        public WorkspacesCollector(IExtendedLogger logger, IFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
            _logger = logger;
        }

        public Dictionary<string, string> CollectWorkspacesFiles(string workingDirectory, string originalFileContent)
        {
            var workspacesFiles = new Dictionary<string, string>();
            var workspacesInput = GetWorkspaces(originalFileContent);
            var directory = new DirectoryInfoWrapper(new DirectoryInfo(workingDirectory));
            foreach (var workspace in workspacesInput)
            {
                var workspacePattern = GetWorkspacePattern(workspace);
                var matcher = new Matcher();
                matcher.AddInclude(workspacePattern);
                var matchResult = matcher.Execute(directory);
                if (!matchResult.HasMatches)
                {
                    // A pattern with no match is logged and skipped, not treated as an error.
                    _logger.Warning($"Could not find workspace: {workspace}");
                    continue;
                }

                GetWorkspacesPackageJson(workingDirectory, matchResult.Files, workspacesFiles);
            }

            return workspacesFiles;
        }

        private void GetWorkspacesPackageJson(string workingDirectory, IEnumerable<FilePatternMatch> matchedFiles,
            IDictionary<string, string> workspacesFiles)
        {
            foreach (var match in matchedFiles)
            {
                var currentPackageJsonFile = Path.Combine(workingDirectory, match.Path);
                if (!_fileSystem.FileExists(currentPackageJsonFile))
                {
                    continue;
                }

                var packageJsonContent = _fileSystem.ReadFile(currentPackageJsonFile);
                if (string.IsNullOrWhiteSpace(packageJsonContent))
                {
                    continue;
                }

                // Dictionary.Add throws ArgumentException if two workspace entries match the same
                // file path.
                workspacesFiles.Add(currentPackageJsonFile, packageJsonContent);
            }
        }

        private static IEnumerable<string> GetWorkspaces(string originalFileContent)
        {
            var res = new List<string>();
            var match = Regex.Match(originalFileContent, WorkspacesRegex);
            if (!match.Success)
            {
                return res;
            }

            var workspaces = match.Groups["workspaces"].Value
                .Replace("\"", string.Empty)
                .Split(',');
            res.AddRange(workspaces.Select(workspace => workspace.Trim()));
            return res;
        }

        private static string GetWorkspacePattern(string workspace)
        {
            workspace = workspace.Replace("\\\\", "/").TrimEnd('/').Trim();
            return workspace + "/package.json";
        }
    }
}
