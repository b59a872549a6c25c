/*
 * Declares an asynchronous step that builds a DependencyResolutionConfiguration from several file
 * paths, each relative to one base directory, together with the scan arguments.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.PackageManagersDomain.DependencyResolution
{
    public interface IResolveOptionsAnalyzer
    {
        Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths,
            string baseDirectory,
            IScanArguments scanArguments);
    }
}
