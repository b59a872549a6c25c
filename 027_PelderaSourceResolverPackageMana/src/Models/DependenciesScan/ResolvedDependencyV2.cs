/*
 * A dependency in the path form, whose children are name and version pairs kept out of JSON.
 * Equality compares id, flags, module type, extra data, children as sets, and target frameworks.
 */
using Peldera.Infra;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan
{
    public sealed class ResolvedDependencyV2 : ResolvedDependency
    {
        [JsonConstructor]
        public ResolvedDependencyV2(ResolvedDependencyId id, bool isDirect, bool isDevelopment, ResolvingModuleType resolvingModuleType, bool isPluginDependency, bool isTestDependency, ResolvedDependencyAdditionalData additionalData = null, IEnumerable<string> targetFrameworks = null) : base(id, isDirect, isDevelopment, resolvingModuleType, isPluginDependency, isTestDependency, additionalData, targetFrameworks)
        {
        }

        public ResolvedDependencyV2(Guid nodeId, string name, string version, bool isDirect, bool isDevelopment, ResolvingModuleType resolvingModuleType, bool isPluginDependency, bool isTestDependency, ResolvedDependencyAdditionalData additionalData = null, IEnumerable<ChildDependencyId> children = null, IEnumerable<string> targetFrameworks = null) : this(new ResolvedDependencyId(nodeId, name,version), isDirect, isDevelopment, resolvingModuleType, isPluginDependency, isTestDependency,additionalData, targetFrameworks)
        {
            if (children != null)
            {
                Children.AddRange(children);
            }
        }

        /// <summary>
        /// JsonIgnore keeps Children out of both writing and reading, and this type does not
        /// override GetChildren, so GetChildren returns the base's empty list here.
        /// </summary>
        [JsonIgnore]
        public  List<ChildDependencyId> Children { get; set; } = new List<ChildDependencyId>();

        public override bool Equals(object obj)
        {
            if (!(obj is ResolvedDependencyV2 other))
            {
                return false;
            }
            // The two-way Except compares children as sets: [a:1, b:2] and [b:2, a:1, a:1] leave
            // nothing over either way, so they match.
            var previousChildrenNotExist = Children.Except(other.Children);
            var otherChildrenNotExist = other.Children.Except(Children);
            // A null TargetFrameworks on either object is replaced in place with an empty set
            // before SetEquals runs.
            TargetFrameworks ??= new HashSet<string>();
            other.TargetFrameworks ??= new HashSet<string>();
            // AdditionalData must be non-null here; the constructor supplies one when null is
            // passed.
            return Id.Equals(other.Id) && IsDirect == other.IsDirect && IsDevelopment == other.IsDevelopment && AdditionalData.Equals(other.AdditionalData) && ResolvingModuleType == other.ResolvingModuleType
                && !previousChildrenNotExist.Any() && !otherChildrenNotExist.Any() && TargetFrameworks.SetEquals(other.TargetFrameworks);
        }

        public override int GetHashCode()
        {
            // Hashes a subset of the fields Equals compares, so equal dependencies share a hash.
            return HashCode.Combine(Id, IsDirect, IsDevelopment, ResolvingModuleType, AdditionalData);
        }

        public override string ToString()
        {
            return Id.ToString();
        }
    }
}
