/*
 * Turns SwiftPM output into dependency nodes for an IDependencyResolutionService. ResolveReport
 * strips progress lines from the dependency listing, deserializes its JSON tree and walks it
 * recursively, adding each package and linking it to its parent. ResolveReportLockFile cuts the
 * pins array out of a resolved file and adds each pin as a flat node with no children. Node names
 * come from the GitHub owner and repository in each URL.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using MoreLinq;
using RegexOptions = System.Text.RegularExpressions.RegexOptions;

namespace Peldera.SourceResolver.SwiftPm.Parser
{
    public sealed class SwiftPmReportParser : ISwiftPmReportParser
    {
        private readonly IExtendedLogger _logger;
        private readonly Regex _regexGithubPath = new Regex("(?<=https://github.com/)(.*?)(?=\\.git|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// This captures everything between "pins": [ and the first closing bracket, so the pin
        /// objects can be re-wrapped as a JSON array.
        /// </summary>
        private readonly Regex _regexCleanLockFile = new Regex("(?<=\"pins\":\\s*\\[)[^]]+(?=\\])", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Each match runs from one of these progress words to the end of its line, wherever the
        /// word starts, so lines such as Fetching ... are removed and only the JSON remains after
        /// trimming.
        /// </summary>
        private readonly Regex _regexCleanCommandResult =
            new Regex("(?=(Fetching|Fetched|Cloning|Resolving|Computing|Computed|Working|Creating)).*",
                RegexOptions.Multiline | RegexOptions.Compiled);

        public SwiftPmReportParser(IExtendedLogger logger)
        {
            _logger = logger;
        }

        public void ResolveReport(string swiftReport, IDependencyResolutionService dependencyResolutionService)
        {
            _logger.Debug("Resolve dependencies by Package.swift");

            try
            {
                swiftReport = CleanContentCommand(swiftReport);

                var dependencies = JsonSerializer.Deserialize<SwiftPmReportFile>(swiftReport,
                    new JsonSerializerOptions
                    {
                        IgnoreNullValues = true, 
                        PropertyNameCaseInsensitive = true
                    });

                // Only the root's immediate dependencies get IsDirect; deeper packages keep false.
                // The root package itself is never added as a node.
                dependencies?.Dependencies.ForEach(dependency =>
                {
                    dependency.IsDirect = true;
                    BuildTreeHappyFlow(dependency, dependencyResolutionService);
                });

                _logger.Debug("Finished resolving dependencies by Package.swift");
            }
            catch (JsonException)
            {
                // A JsonException can only come from deserialization, before any node is added, so
                // malformed output leaves the service unchanged and nothing reaches the caller.
                _logger.Error("Could not deserialize swift report correctly. Attempting fallback");  
            }
            catch (Exception)
            {
                throw new BuildDependenciesHierarchyException(
                    "Unexpected error resolving dependencies by Package.swift",
                    ResolvingModuleType.SwiftPm);
            }
        }

        public void ResolveReportLockFile(string swiftReport,
            IDependencyResolutionService dependencyResolutionService)
        {
            _logger.Debug("Resolve dependencies by Package.lock");
            try
            {
                // For example, {"pins": [{...},{...}]} becomes [{...},{...}]. When no pins array
                // is found the match is empty, the input becomes [] and nothing is added.
                swiftReport = "[" + CleanContentLockFile(swiftReport) + "]";

                var dependencies = JsonSerializer.Deserialize<List<SwiftPmReportLockFile>>(swiftReport,
                    new JsonSerializerOptions
                    {
                        IgnoreNullValues = true, 
                        PropertyNameCaseInsensitive = true
                    });

                dependencies?.ForEach(dependency =>
                {
                    // Pins form a flat list, so each pin is marked direct and added without
                    // children.
                    dependency.IsDirect = true;
                    BuildTreeLockFile(dependency, dependencyResolutionService);
                });

                _logger.Debug("Finished resolving dependencies by Package.lock");
            }
            catch (Exception)
            {
                throw new BuildDependenciesHierarchyException(
                    "Unexpected error resolving dependencies by Package.lock",
                    ResolvingModuleType.SwiftPm);
            }
        }

        private void BuildTreeLockFile(SwiftPmReportLockFile reportFile,
            IDependencyResolutionService dependencyResolutionService)
        {
            _logger.Debug("Looking for dependency " + reportFile.Package);
            var sourceNodeLocked = ResolvedDependencyCreatorV2.CreateSwiftPm(
                Guid.NewGuid(),
                BuildName(reportFile.RepositoryUrl),
                reportFile.State.Version,
                false,
                reportFile.IsDirect,
                reportFile.RepositoryUrl);

            dependencyResolutionService.AddDependency(sourceNodeLocked);
        }

        private ResolvedDependencyV2 BuildTreeHappyFlow(SwiftPmReportFile reportFile, IDependencyResolutionService dependencyResolutionService)
        {
            _logger.Debug("Looking for dependency " + reportFile.Name);
            var sourceNode = ResolvedDependencyCreatorV2.CreateSwiftPm(
                Guid.NewGuid(),
                BuildName(reportFile.Url),
                reportFile.Version, 
                false,
                reportFile.IsDirect,
                reportFile.Url);
            
            var nodes = new List<ResolvedDependencyV2>();
            // Children are built first, so the service receives the deepest packages before their
            // parents. Each child's name and version go into the parent's Children list before the
            // parent is added, and AddChildDependency links the pair afterwards.
            foreach (var package in reportFile.Dependencies.EmptyIfNull())
            {
                var nextNode = BuildTreeHappyFlow(package, dependencyResolutionService);
                sourceNode.Children.Add(new ChildDependencyId(nextNode.Id.Name, nextNode.Id.Version));
                nodes.Add(nextNode);
            }

            dependencyResolutionService.AddDependency(sourceNode);
            nodes.ForEach(x => dependencyResolutionService.AddChildDependency(sourceNode, x));

            return sourceNode;
        }

        private string BuildName(string reportFileUrl) => _regexGithubPath.Match(reportFileUrl).Value.Replace("/", ":");

        private string CleanContentCommand(string content) =>
            _regexCleanCommandResult.Replace(content, string.Empty).Trim();

        private string CleanContentLockFile(string content) => _regexCleanLockFile.Match(content).Value;
    }
}
