/*
 * The path form of a result: a flat list of ResolvedDependencyV2 plus DependenciesPath, a
 * Guid-keyed tree of nodes. Its Dependencies hides the base list of V1 entries. The overridden
 * GetDependencies and RemoveAllDependencies work on the V2 list, so Map and GetDependenciesCount
 * see V2 entries, and no code here fills the base list.
 */
using Peldera.Infra;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan
{
    public class DependencyResolutionResultV2 : DependencyResolutionResult
    {
        /// <summary>
        /// Code that holds the result as DependencyResolutionResult reads the base Dependencies and
        /// not this list; GetDependencies reaches these entries from either type.
        /// </summary>
        public List<ResolvedDependencyV2> Dependencies { get; } = new List<ResolvedDependencyV2>();

        /// <summary>
        /// Top level of the tree; each value keeps its own children the same way.
        /// </summary>
        public Dictionary<Guid, DependencyPath> DependenciesPath { get; } = new Dictionary<Guid, DependencyPath>();

        public override IReadOnlyList<ResolvedDependency> GetDependencies() => Dependencies;

        /// <summary>
        /// A null match removes every entry, and the predicate sees each entry as a
        /// ResolvedDependency.
        /// </summary>
        public override void RemoveAllDependencies(Predicate<ResolvedDependency> match = null) =>
            Dependencies.RemoveAll(dependency => match == null || match(dependency));

        [JsonConstructor]
        public DependencyResolutionResultV2(IEnumerable<ResolvedDependencyV2> resolvedDependencies = null, Dictionary<Guid, DependencyPath> dependenciesPath = null)
        {
            // Null arguments keep the empty defaults; a given list is copied, while a given
            // dictionary is stored as is.
            Dependencies = resolvedDependencies?.ToList() ?? Dependencies;
            DependenciesPath = dependenciesPath ?? DependenciesPath;
        }

        /// <summary>
        /// Used by DependencyResolutionResultConverter after the DependenciesPath key is found.
        /// Keys are matched case-insensitively, and a missing key leaves the default value.
        /// Internal, so that a caller's new(null) outside this assembly takes the list constructor.
        /// </summary>
        internal DependencyResolutionResultV2(JObject jObject)
        {
            Ensure.NotNull(nameof(jObject), jObject);

            JToken token;
            token = jObject.GetValue(nameof(PackageManagerFile), StringComparison.OrdinalIgnoreCase);
            if (token != null)
            {
                PackageManagerFile = token.ToObject<string>();
            }

            token = jObject.GetValue(nameof(ResolvingModuleType), StringComparison.OrdinalIgnoreCase);
            if (token != null)
            {
                ResolvingModuleType = token.ToObject<ResolvingModuleType>();
            }

            token = jObject.GetValue(nameof(Dependencies), StringComparison.OrdinalIgnoreCase);
            if (token != null)
            {
                Dependencies = token.ToObject<List<ResolvedDependencyV2>>();
            }

            token = jObject.GetValue(nameof(DependenciesPath), StringComparison.OrdinalIgnoreCase);
            if (token != null)
            {
                // Each subtree is read by DependencyPathObjectConverter through DependencyPath's
                // attribute, so every nested property name must parse as a Guid.
                DependenciesPath = token.ToObject<Dictionary<Guid, DependencyPath>>();
            }

            token = jObject.GetValue(nameof(DependencyResolverStatus), StringComparison.OrdinalIgnoreCase);
            if (token != null)
            {
                DependencyResolverStatus = token.ToObject<DependencyResolverStatus>();
            }

            token = jObject.GetValue(nameof(Message), StringComparison.OrdinalIgnoreCase);
            if (token != null)
            {
                Message = token.ToObject<string>();
            }
        }
    }
}
