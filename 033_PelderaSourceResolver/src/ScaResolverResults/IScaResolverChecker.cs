using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.ScaResolverResults;

public interface IScaResolverChecker
{
    /// <summary>
    /// The resolution result that the project folder already holds (an upload of ScaResolver's
    /// output), or null when the folder is a project to scan.
    /// </summary>
    Task<SourceResolverResult> CheckIfItComesFromScaResolver(string projectPath);
}
