/*
 * Carries the options for one Gradle build file: whether to run the wrapper, and which modules to
 * resolve.
 */
using System.Collections.Generic;
using System.Linq;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Gradle
{
    public sealed class GradleResolveOptions : ResolveOptions
    {
        public bool UseGradleWrapper { get; }
        
        public bool IgnoreFailedPackages { get; } = true;

        public List<string> Modules { get; }

        public GradleResolveOptions(bool useGradleWrapper, IEnumerable<string> modules) : base(
            DependencyType.Gradle, "GradleDependencyResolver")
        {
            UseGradleWrapper = useGradleWrapper;
            // A null module list becomes an empty one, so Modules is never null; a non-null
            // sequence is copied into a new list.
            Modules = (modules?.ToList() ?? new List<string> { });
        }
    }
}
