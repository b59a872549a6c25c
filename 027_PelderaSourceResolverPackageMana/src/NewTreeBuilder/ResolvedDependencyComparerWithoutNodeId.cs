/*
 * Decides whether two ResolvedDependencyV2 values describe the same dependency by comparing their
 * name, version, flags, module type, additional data, target frameworks and children. No node
 * identifier is involved. GetHashCode mixes those same fields, with each child reduced to its name
 * and version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldera.Infra;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder
{
    public sealed class ResolvedDependencyComparerWithoutNodeId 
        : IEqualityComparer<ResolvedDependencyV2>
    {
        public bool Equals(ResolvedDependencyV2 first, ResolvedDependencyV2 second)
        {
            // Null on either side is unequal, even when both are null.
            if (first == null || second == null)
                return false;

            // An item with null Children equals nothing, itself included.
            if (first.Children == null || second.Children == null)
                return false;
            
            // Except ignores order and duplicates, so children [a, a, b] match [b, a].
            var childrenDiff1 = first.Children.Except(second.Children);
            var childrenDiff2 = second.Children.Except(first.Children);
            // Null TargetFrameworks are replaced on the arguments themselves, so Equals writes to
            // its inputs and null counts as an empty set.
            first.TargetFrameworks ??= new HashSet<string>();
            second.TargetFrameworks ??= new HashSet<string>();
            
            return first.IsDirect == second.IsDirect
                   && first.Id.Name.Equals(second.Id.Name)
                   && first.Id.Version.Equals(second.Id.Version)
                   && first.IsDevelopment == second.IsDevelopment
                   && first.IsPluginDependency == second.IsPluginDependency
                   && first.IsTestDependency == second.IsTestDependency
                   && first.ResolvingModuleType == second.ResolvingModuleType
                   && first.AdditionalData.Equals(second.AdditionalData)
                   && !childrenDiff1.Any()
                   && !childrenDiff2.Any()
                   && first.TargetFrameworks.SetEquals(second.TargetFrameworks);
        }

        public int GetHashCode(ResolvedDependencyV2 item)
        {
            Ensure.NotNull(nameof(item), item);

            var hashCode = new HashCode();
            
            hashCode.Add(item.Id.Name);
            hashCode.Add(item.Id.Version);
            hashCode.Add(item.IsDirect);
            hashCode.Add(item.IsDevelopment);
            hashCode.Add(item.IsPluginDependency);
            hashCode.Add(item.IsTestDependency);
            hashCode.Add(item.ResolvingModuleType);
            hashCode.Add(item.AdditionalData);
            foreach (var targetFramework in item.TargetFrameworks.EmptyIfNull())
            {
                hashCode.Add(targetFramework);
            }
            foreach (var child in item.Children.EmptyIfNull())
            {
                // Children enter the hash by Name and Version alone.
                hashCode.Add(child.Name);
                hashCode.Add(child.Version);
            }

            return hashCode.ToHashCode();
        }
    }
}
