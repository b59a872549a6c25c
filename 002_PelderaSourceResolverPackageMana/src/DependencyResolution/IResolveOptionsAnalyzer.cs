using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.PackageManagersDomain.DependencyResolution
{
    /// <summary>
    /// Generate resolve options to analyze and define what dependencyResolvers we want to run within each directory
    /// </summary>
    public interface IResolveOptionsAnalyzer
    {
        /// <summary>
        /// Decides for each directory which resolvers run, based on the given files.
        /// </summary>
        Task<DependencyResolutionConfiguration> GenerateResolveOptions(
            IEnumerable<string> relativeFilePaths,
            string baseDirectory,
            IScanArguments scanArguments);

        /// <summary>
        /// The analyzer decides without running a package manager, so it serves quick analysis;
        /// the others serve full scans.
        /// </summary>
        bool IsQuickAnalyzer => false;
    }
}
