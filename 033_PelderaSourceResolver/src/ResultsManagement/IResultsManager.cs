using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.ResultsManagement;

public interface IResultsManager
{
    /// <summary>
    /// Stores the scan's results and publishes where they are.
    /// </summary>
    Task SaveResults(SourceResolverResult scanResult, Guid scanId);

    Task<bool> CheckDependencyResolutionResults(Guid scanId);

    Task<IReadOnlyCollection<DependencyResolutionResult>?> GetDependencyResolutionResults(Guid scanId);
}
