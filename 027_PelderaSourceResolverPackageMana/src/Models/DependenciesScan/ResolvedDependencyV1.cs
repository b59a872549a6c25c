/*
 * A dependency in the first tree form, holding its children as full ids. Constructors take a ready
 * id or build one from name and version, then append any given children. AddChild adds one child
 * unless an equal id is already present, and equality adds children and target frameworks to the
 * id check.
 */
using Peldera.Infra;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan
{
    public sealed class ResolvedDependencyV1 : ResolvedDependency
    {
        [JsonConstructor]
        public ResolvedDependencyV1(ResolvedDependencyId id, bool isDirect, bool isDevelopment, ResolvingModuleType resolvingModuleType, bool isPluginDependency, bool isTestDependency, ResolvedDependencyAdditionalData additionalData = null, IEnumerable<string> targetFrameworks = null, bool potentialPrivate = false) : base(id, isDirect, isDevelopment, resolvingModuleType, isPluginDependency, isTestDependency, additionalData, targetFrameworks, potentialPrivate)
        {
        }

        /// <summary>
        /// Builds an id with a fresh node id, so each call yields a distinct node even for the same
        /// name and version.
        /// </summary>
        public ResolvedDependencyV1(string name, string version, bool isDirect, bool isDevelopment, ResolvingModuleType resolvingModuleType, bool isPluginDependency = false, bool isTestDependency = false, ResolvedDependencyAdditionalData additionalData = null, IEnumerable<ResolvedDependencyId> children = null, IEnumerable<string> targetFrameworks = null) : this(new ResolvedDependencyId(name, version), isDirect, isDevelopment, resolvingModuleType, isPluginDependency, isTestDependency, additionalData, targetFrameworks)
        {
            if (children != null)
            {
                Children.AddRange(children);
            }
        }

        /// <summary>
        /// Uses the given node id and sets the plugin and test flags to false.
        /// </summary>
        public ResolvedDependencyV1(Guid nodeId, string name, string version, bool isDirect, bool isDevelopment, ResolvingModuleType resolvingModuleType, ResolvedDependencyAdditionalData additionalData = null, IEnumerable<ResolvedDependencyId> children = null, IEnumerable<string> targetFrameworks = null) : this(new ResolvedDependencyId(nodeId, name, version), isDirect, isDevelopment, resolvingModuleType, false, false, additionalData, targetFrameworks)
        {
            if (children != null)
            {
                Children.AddRange(children);
            }
        }

        public List<ResolvedDependencyId> Children { get; set; } = new List<ResolvedDependencyId>();

        public override IEnumerable<ResolvedDependencyId> GetChildren() => Children;

        public void AddChild(ResolvedDependencyId resolvedDependencyId)
        {
            // Contains uses ResolvedDependencyId equality, so a child with the same name and
            // version but another node id is still added.
            if (!Children.Contains(resolvedDependencyId))
            {
                Children.Add(resolvedDependencyId);
            }
        }

        public override bool Equals(object obj)
        {
            // Child count and membership must match in any order, so [a, b] equals [b, a]; the
            // flags, module type and AdditionalData do not take part.
            return obj is ResolvedDependencyV1 other && Id.Equals(other.Id) && Children.Count == other.Children.Count && Children.TrueForAll(d => other.Children.Contains(d)) && TargetFrameworks.Count == other.TargetFrameworks.Count && TargetFrameworks.SetEquals(other.TargetFrameworks);
        }

        public override int GetHashCode()
        {
            // Equal objects share Id and child count, so this hash agrees with Equals.
            return Id.GetHashCode() ^ Children.Count;
        }

        public override string ToString()
        {
            return Id.ToString();
        }
    }
}
