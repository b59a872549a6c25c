/*
 * Describes one resolution setup: the file patterns it handles, the dependency type it yields, and
 * its resolver named as a string.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace Peldera.SourceResolver.PackageManagersDomain.DependencyResolution
{
    public interface IResolutionConfiguration
    {
        ScanFilePattern SupportedFilePatterns { get; }
        DependencyType DependencyType { get; }
        string DependencyResolver { get; }
    }
}
