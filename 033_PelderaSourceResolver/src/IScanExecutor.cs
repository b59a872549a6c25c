/*
 * Runs a project scan asynchronously across the given execution environments.
 */
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver;

public interface IScanExecutor
{
    Task<SourceResolverResult> ScanProjectAsync(
        IReadOnlyCollection<ExecutionEnvironment> executionEnvironments);
}
