/*
 * Common part of a resolved dependency: its id, direct, development, plugin and test flags, module
 * type, extra data, target frameworks and a possibly-private flag. At this level equality and
 * hashing use the id alone, and GetChildren returns an empty list unless a subclass overrides it.
 */
using Peldera.Infra;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan
{
    public abstract class ResolvedDependency
    {
        [JsonConstructor]
        protected ResolvedDependency(ResolvedDependencyId id, bool isDirect, bool isDevelopment, ResolvingModuleType resolvingModuleType, bool isPluginDependency, bool isTestDependency, ResolvedDependencyAdditionalData additionalData = null, IEnumerable<string> targetFrameworks = null, bool potentialPrivate = false)
        {
            PotentialPrivate = potentialPrivate;
            // id is checked before it is stored, because Equals, GetHashCode and ToString all read
            // Id.
            Ensure.NotNull(nameof(id), id);
            Id = id;
            IsDirect = isDirect;
            IsDevelopment = isDevelopment;
            ResolvingModuleType = resolvingModuleType;
            // A null additionalData keeps the default new instance, so AdditionalData starts out
            // non-null.
            AdditionalData = additionalData ?? AdditionalData;
            IsPluginDependency = isPluginDependency;
            IsTestDependency = isTestDependency;
            // Frameworks are copied into the set, so duplicates collapse: a, a, b gives two
            // entries. The set stays empty when IsNullOrEmpty reports the input as null or empty.
            if (!targetFrameworks.IsNullOrEmpty())
            {
                foreach (var t in targetFrameworks)
                {
                    TargetFrameworks.Add(t);
                }
            }
        }

        public ResolvedDependencyId Id { get; set; }

        public bool IsDirect { get; set; }

        public bool IsDevelopment { get; set; }

        public bool IsPluginDependency { get; set; }

        public bool IsTestDependency { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public ResolvingModuleType ResolvingModuleType { get; set; }

        public ResolvedDependencyAdditionalData AdditionalData { get; set; } = new ResolvedDependencyAdditionalData();

        public HashSet<string> TargetFrameworks { get; set; } = new HashSet<string>();

        /// <summary>
        /// A package the manifest names that no registry could resolve, reported as possibly private.
        /// </summary>
        public bool PotentialPrivate { get; set; }

        /// <summary>
        /// The ids of the dependency's children; a child known only by name and version has an
        /// empty node id.
        /// </summary>
        public virtual IEnumerable<ResolvedDependencyId> GetChildren() => new List<ResolvedDependencyId>();

        public override bool Equals(object obj)
        {
            // Equal ids mean equal name, version and node id; the flags and data are not compared
            // at this level.
            return obj is ResolvedDependency other && Id.Equals(other.Id);
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public override string ToString()
        {
            return Id.ToString();
        }
    }
}
