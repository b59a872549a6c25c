/*
 * Tells the scan that Ivy handles files named ivy.xml and build.xml, with DependencyType Ivy and
 * the resolver registered as IvyDependencyResolver. Each read of SupportedFilePatterns builds a
 * new ScanFilePattern from one comma-separated string.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Ivy
{
    public sealed class IvyResolutionConfiguration : IResolutionConfiguration
    {
        public ScanFilePattern SupportedFilePatterns
        {
            get
            {
                return new ScanFilePattern("ivy.xml, build.xml");
            }
        }
        
        public DependencyType DependencyType
        {
            get
            {
                return DependencyType.Ivy;
            }
        }
        
        public string DependencyResolver
        {
            get
            {
                return "IvyDependencyResolver";
            }
        }
    }
}
