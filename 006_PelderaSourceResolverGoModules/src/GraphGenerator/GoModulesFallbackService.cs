/*
 * Recovers from a failed module resolution by rebuilding the require directives of a go.mod one at
 * a time. It first collects every requirement from the original content, then writes the manifest
 * back without any require directive, and only after that installs each requirement through the
 * command executor in the manifest's directory. Extraction reads the original text passed in
 * rather than the file, so it is unaffected by the rewrite. An install that exits non-zero is
 * logged and the loop continues with the next requirement.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Microsoft.VisualBasic;
using System.Collections.Generic;
using System.IO;
using Peldera.SourceResolver.GoModules.CommandExecutor;

namespace Peldera.SourceResolver.GoModules.GraphGenerator
{
    public sealed class GoModulesFallbackService : IGoModulesFallbackService
    {
        private readonly IExtendedLogger _logger;
        private readonly IFileSystem _fileSystem;
        private readonly IGoModulesCommandExecutor _goModulesCommandExecutor;

        public GoModulesFallbackService(
            IGoModulesCommandExecutor goModulesCommandExecutor,
            IFileSystem fileSystem,
            IExtendedLogger logger
        )
        {
            _logger = logger;
            _fileSystem = fileSystem;
            _goModulesCommandExecutor = goModulesCommandExecutor;
        }

        public async Task ApplyFallbackSystem(string manifestFilePath, string originalFileContent)
        {
            var workdir = Path.GetDirectoryName(manifestFilePath);
            var requirements = GetDependencies(originalFileContent);
            CleanDependenciesFromFile(manifestFilePath, originalFileContent);
            foreach (var requirement in requirements)
            {
                // The split uses single spaces and keeps empty entries, so only the first two
                // tokens are used: "example.com/a v1.0.0 // indirect" yields name example.com/a
                // and version v1.0.0, and a missing token becomes an empty string.
                var depLine = requirement.Split(Strings.Space(1), StringSplitOptions.None);
                var name = depLine.ElementAtOrDefault(0)?.Trim() ?? string.Empty;
                var version = depLine.ElementAtOrDefault(1)?.Trim() ?? string.Empty;
                var installResult = await _goModulesCommandExecutor.InstallDependency(workdir, name, version);
                if(installResult.ExitCode != 0) {
                    _logger.Info($"Failed to install go dependency. Dependency name: {name}; Dependency version: {version}");
                }
            }
        }
        
        private static IEnumerable<string> GetDependencies(string originalFileContent)
        {
            var dependencies = new List<string>();
            // Block requirements are gathered first and single-line ones after them, and
            // installation follows that order.
            GetDependenciesFromRequiredGroups(originalFileContent, dependencies);
            GetDependenciesFromRequiredLines(originalFileContent, dependencies);
            return dependencies;
        }

        private static void GetDependenciesFromRequiredLines(string originalFileContent,
            ICollection<string> dependencies)
        {
            // The capture stops at a newline or an opening parenthesis. The head of a block,
            // "require (", therefore captures only whitespace and is dropped by the empty check,
            // while "require example.com/a v1.0.0" captures " example.com/a v1.0.0".
            var dependenciesFromRequireLine = Regex.Matches(originalFileContent, @"require(?<dependencies>[^\n\(]*)");
            foreach (Match match in dependenciesFromRequireLine)
            {
                if (!match.Groups.TryGetValue("dependencies", out var group))
                {
                    continue;
                }

                var dependency = group.Value.Trim();
                if (string.IsNullOrEmpty(dependency))
                {
                    continue;
                }

                dependencies.Add(dependency);
            }
        }

        private static void GetDependenciesFromRequiredGroups(string originalFileContent,
            ICollection<string> dependencies)
        {
            // Each block's content runs to the first closing parenthesis and is then split into
            // lines. Blank lines and the empty matches of the line pattern are skipped after Trim,
            // which also strips carriage returns.
            var groupsOfDependenciesFromRequire = Regex.Matches(originalFileContent, @"require\s*\((?<dependencies>[^\)]*)\)");

            foreach (Match match in groupsOfDependenciesFromRequire)
            {
                if (!match.Groups.TryGetValue("dependencies", out var group))
                {
                    continue;
                }
                
                var groupOfDependencies = group.Value;
                foreach (Match lineMatch in Regex.Matches(groupOfDependencies, @"[^\n]*"))
                {
                    var dependency = lineMatch.Value.Trim();
                    if (string.IsNullOrEmpty(dependency))
                    {
                        continue;
                    }

                    dependencies.Add(dependency);
                }
            }
        }

        private void CleanDependenciesFromFile(string manifestFilePath, string originalFileContent)
        {
            // Blocks are removed before single lines; run the other way, the single-line pattern
            // would strip only "require " from a block head and leave its parenthesised list in
            // the file.
            var newFileContent = Regex.Replace(originalFileContent, @"require\s*\([^\)]*\)", string.Empty);
            newFileContent = Regex.Replace(newFileContent, @"require[^\n\(]*", string.Empty);
            _fileSystem.WriteFile(manifestFilePath, newFileContent);
        }

    }
}
