/*
 * Turns a text graph of "parent child" lines, with each module written as name@version, into
 * dependency nodes and parent-child links in the dependency resolution service. A first pass
 * builds one node per distinct cleaned key and, for each parent, the list of child nodes it points
 * to. A second pass adds every node to the service and then each of its recorded children. A line
 * whose parent has no version marks its child as direct and records no parent node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Microsoft.Extensions.Logging;

namespace Peldera.SourceResolver.GoModules.GraphParser
{
    public sealed class GraphParserService : IGraphParserService
    {
        private readonly IExtendedLogger _logger;

        public GraphParserService(IExtendedLogger logger)
        {
            _logger = logger;
        }
        
        public void ParseGraph(IDependencyResolutionService dependencyResolutionService, string graph)
        {
            // Both dictionaries are keyed by the cleaned name@version string, so the node found
            // for a key is the same object whichever line mentions it.
            var dependencyTree = new Dictionary<string, ResolvedDependencyV2>();
            var dependencyRelationship = new Dictionary<string, List<ResolvedDependencyV2>>();
            IEnumerable<string> graphLines = GetGraphLines(graph);
            ConvertGraphToResolveDependencies(graphLines, dependencyTree,
                dependencyRelationship);
            foreach (var (key, value) in dependencyTree)
            {
                dependencyResolutionService.AddDependency(value);
                if (!dependencyRelationship.TryGetValue(key, out var related))
                {
                    continue;
                }
                foreach (var resolvedDependency in related)
                {
                    dependencyResolutionService.AddChildDependency(value, resolvedDependency);
                }
            }
        }

        private void ConvertGraphToResolveDependencies(IEnumerable<string> graphLines, IDictionary<string, ResolvedDependencyV2> resolvedDependencies, IDictionary<string, List<ResolvedDependencyV2>> resolvedDependenciesChildren)
        {
            foreach (var line in graphLines)
            {
                var splitLine = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // A line with fewer than two space-separated tokens is logged and skipped.
                if (splitLine.Length < 2)
                {
                    _logger.LogError("Failed to parse Go Modules graph line");
                    continue;
                }
                bool isDirect = !splitLine[0].Contains("@");
                var dependencyKey = CleanChildKey(GetElementAtOrDefault(splitLine, 0));
                var childDependencyKey = GetElementAtOrDefault(splitLine, 1);
                childDependencyKey = CleanChildKey(childDependencyKey);
                resolvedDependencies.TryGetValue(dependencyKey, out var dependency);
                resolvedDependencies.TryGetValue(childDependencyKey, out var dependencyChild);
                
                if (dependencyChild == null)
                {
                    dependencyChild = CreateResolvedDependencyV2(childDependencyKey, isDirect);
                }
                
                // Directness only accumulates: a node seen once as a direct child stays direct
                // even when later lines reach it indirectly.
                dependencyChild.IsDirect = dependencyChild.IsDirect || isDirect;
                if (!isDirect)
                {
                    if (dependency == null)
                    {
                        dependency = CreateResolvedDependencyV2(dependencyKey, false);
                    }
                    var childDependencyId = new ChildDependencyId(dependencyChild.Id.Name, dependencyChild.Id.Version);
                    
                    // Children and the relationship list are extended together, and only when the
                    // id is not yet in Children, so the two stay in step.
                    if (!dependency.Children.Contains(childDependencyId))
                    {
                        dependency.Children.Add(childDependencyId);
                        
                        if (!resolvedDependenciesChildren.TryGetValue(dependencyKey, out var value))
                        {
                            value = new List<ResolvedDependencyV2>();
                        }

                        value.Add(dependencyChild);
                        resolvedDependenciesChildren.TryAdd(dependencyKey, value);
                    }
                    // UpdateValues stores with TryAdd only, so the first object for a key is kept
                    // and an empty child list exists for every stored node.
                    UpdateValues(dependencyKey, dependency, resolvedDependencies, resolvedDependenciesChildren);
                }
                UpdateValues(childDependencyKey, dependencyChild, resolvedDependencies, resolvedDependenciesChildren);
            }
        }
        
        private static string CleanChildKey(string key) => key.Replace("+incompatible", "").Trim();

        private static void UpdateValues(string key, ResolvedDependencyV2 value,
            IDictionary<string, ResolvedDependencyV2> resolvedDependencies,
            IDictionary<string, List<ResolvedDependencyV2>> resolvedDependenciesChildren)
        {
            resolvedDependencies.TryAdd(key, value);
            resolvedDependenciesChildren.TryAdd(key, new List<ResolvedDependencyV2>());
        }

        /// <summary>
        /// Splits on CRLF, LF and the platform newline and drops empty entries, so blank lines
        /// never reach the parser.
        /// </summary>
        private static IEnumerable<string> GetGraphLines(string graph) => graph.Split(new[] {"\r\n", "\n", Environment.NewLine}, StringSplitOptions.RemoveEmptyEntries);

        private static ResolvedDependencyV2 CreateResolvedDependencyV2(string dependencyKey, bool isDirect)
        {
            // A key without '@' gives an empty version; each created node gets a fresh Guid.
            var splitDependencyKey = dependencyKey.Split("@", StringSplitOptions.RemoveEmptyEntries);
            var dependencyName = GetElementAtOrDefault(splitDependencyKey, 0);
            var dependencyVersion = GetElementAtOrDefault(splitDependencyKey, 1);

            return new ResolvedDependencyV2(
                Guid.NewGuid(),
                dependencyName,
                dependencyVersion, 
                isDirect,
                false,
                ResolvingModuleType.GoModules);
        }

        private static string GetElementAtOrDefault(IEnumerable<string> array, int index)
        {
            var element = array.ElementAtOrDefault(index);
            if (element == null)
            {
                return string.Empty;
            }

            return element.Trim();
        }
    }
}
