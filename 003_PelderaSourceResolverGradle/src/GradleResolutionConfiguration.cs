/*
 * Declares that build.gradle and build.gradle.kts files are Gradle dependencies, handled by the
 * resolver registered as "GradleDependencyResolver".
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Gradle
{
    public sealed class GradleResolutionConfiguration : IResolutionConfiguration
    {
        /// <summary>
        /// A new pattern object is built on each read.
        /// </summary>
        public ScanFilePattern SupportedFilePatterns => new("build.gradle,build.gradle.kts");
        
        public DependencyType DependencyType => DependencyType.Gradle;
        
        public string DependencyResolver => "GradleDependencyResolver";
    }
}
