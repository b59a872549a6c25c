/*
 * Resolve options for the NugetDependencyResolver manifest path, extended with an optional full
 * path to a NuGet configuration file.
 */
using System;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Nuget
{
    public sealed class NugetResolveOptions : ResolveOptions
    {
        public NugetResolveOptions(Maybe<string> nugetConfigFullPath) : base(DependencyType.Manifest, "NugetDependencyResolver")
        {
            NugetConfigFullPath = nugetConfigFullPath;
        }

        public Maybe<string> NugetConfigFullPath { get;  }

        /// <summary>
        /// Equal only when the other object is also a NugetResolveOptions with an equal
        /// configuration path value, dependency type and resolver name.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is NugetResolveOptions nugetResolveOptions &&
                   NugetConfigFullPath.Value.Equals(nugetResolveOptions.NugetConfigFullPath.Value) &&
                   DependencyType.Equals(nugetResolveOptions.DependencyType) &&
                   DependencyResolver.Equals(nugetResolveOptions.DependencyResolver);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(NugetConfigFullPath, DependencyResolver, DependencyType);
        }
    }
}
