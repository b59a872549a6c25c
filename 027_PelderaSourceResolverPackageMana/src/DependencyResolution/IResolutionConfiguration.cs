/*
 * Describes a resolution setup by the file patterns it supports, the dependency type it handles,
 * and its resolver, which is identified by a string.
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
