/*
 * Extends the base resolved dependency with a list of child references and its own equality. The
 * JSON constructor forwards every field to the base. The convenience constructor builds the ID
 * from node ID, name and version, then appends any children given. Children are left out of JSON
 * and out of the hash code. Equality compares them as sets, together with the ID, the direct and
 * development flags, the module type, the additional data and the target frameworks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan
{
    public sealed class ResolvedDependencyV2 : ResolvedDependency
    {
        [JsonConstructor]
        public ResolvedDependencyV2(
            ResolvedDependencyId id,
            bool isDirect,
            bool isDevelopment,
            ResolvingModuleType resolvingModuleType,
            bool isPluginDependency,
            bool isTestDependency,
            ResolvedDependencyAdditionalData additionalData = null,
            IEnumerable<string> targetFrameworks = null,
            bool potentialPrivate = false) : base(
            id,
            isDirect,
            isDevelopment,
            resolvingModuleType,
            isPluginDependency,
            isTestDependency,
            additionalData,
            targetFrameworks,
            potentialPrivate)
        {
        }

        /// <summary>
        /// JsonIgnore means a deserialized instance starts with this empty list, whatever children
        /// the source had.
        /// </summary>
        [JsonIgnore] public List<ChildDependencyId> Children { get; set; } = new List<ChildDependencyId>();

        /// <summary>
        /// Each child becomes an ID with an empty node GUID, carrying only its name and version;
        /// for example, child a@1 yields (Guid.Empty, "a", "1").
        /// </summary>
        public override IEnumerable<ResolvedDependencyId> GetChildren() =>
            Children.Select(child => new ResolvedDependencyId(Guid.Empty, child.Name, child.Version));

        public ResolvedDependencyV2(
            Guid nodeId,
            string name,
            string version,
            bool isDirect,
            bool isDevelopment,
            ResolvingModuleType resolvingModuleType,
            bool isPluginDependency = false,
            bool isTestDependency = false,
            ResolvedDependencyAdditionalData additionalData = null,
            IEnumerable<ChildDependencyId> children = null,
            IEnumerable<string> targetFrameworks = null,
            bool potentialPrivate = false
        ) : this(
            new ResolvedDependencyId(nodeId, name, version),
            isDirect,
            isDevelopment,
            resolvingModuleType,
            isPluginDependency,
            isTestDependency,
            additionalData,
            targetFrameworks,
            potentialPrivate)
        {
            // A null argument leaves the initialised empty list in place.
            if (children != null)
            {
                Children.AddRange(children);
            }
        }

        public override bool Equals(object obj)
        {
            if (!(obj is ResolvedDependencyV2 that))
            {
                return false;
            }

            // Except in both directions compares Children as sets: [a, a, b] and [b, a] count as
            // equal, because duplicates and order drop out.
            var childrenAdded = Children.Except(that.Children);
            var childrenRemoved = that.Children.Except(Children);

            // These assignments change both instances, putting an empty set in place of a null
            // TargetFrameworks so SetEquals can run; as a result, null and empty compare equal.
            TargetFrameworks ??= new HashSet<string>();
            that.TargetFrameworks ??= new HashSet<string>();

            // The plugin, test and potential-private flags take no part in this comparison.
            return Id.Equals(that.Id) &&
                   IsDirect == that.IsDirect &&
                   IsDevelopment == that.IsDevelopment &&
                   AdditionalData.Equals(that.AdditionalData) &&
                   ResolvingModuleType == that.ResolvingModuleType &&
                   !childrenAdded.Any() &&
                   !childrenRemoved.Any() &&
                   TargetFrameworks.SetEquals(that.TargetFrameworks);
        }

        /// <summary>
        /// The hash uses only fields that Equals also compares, leaving out children and target
        /// frameworks, so equal instances hash alike.
        /// </summary>
        public override int GetHashCode() =>
            HashCode.Combine(
                Id,
                IsDirect,
                IsDevelopment,
                ResolvingModuleType,
                AdditionalData);

        /// <summary>
        /// Only the ID is printed, so instances that differ in flags or children print the same
        /// text.
        /// </summary>
        public override string ToString() => Id.ToString();
    }
}
