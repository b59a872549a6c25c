using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.SandboxManagement;

namespace Peldera.SourceResolver.Interfaces;

/// <summary>
/// What a hosting service calls: scan a project folder, recognise an upload that already is a
/// resolution result, and create and inspect the scan sandbox.
/// </summary>
public interface ISourceResolver
{
    Task<SourceResolverResult> ScanProjectAsync(string projectPath,
        string internalExecutionId,
        ScanArguments scanArguments,
        IReadOnlyCollection<ExecutionEnvironment> executionEnvironments);

    Task<SourceResolverResult> ScanProjectAsync(string projectPath,
        string internalExecutionId,
        ScanArguments scanArguments,
        IReadOnlyCollection<ExecutionEnvironment> executionEnvironments,
        IPrivateDependencyInfo privateDependencyInfo);

    Task<SourceResolverResult> CheckIfScaResolverResult(ScanArguments scanArguments, string projectPath);

    Task<string> CreateSandbox(SandboxParameters sandboxParameters);

    Task LogSandboxEvents(string resourceName);
}
