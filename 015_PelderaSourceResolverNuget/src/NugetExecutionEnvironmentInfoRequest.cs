using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.Nuget
{
    public sealed record NugetExecutionEnvironmentInfoRequest(ExecutionEnvironment ExecutionEnvironment) : IExecutionEnvironmentInfoRequest;

    /// <summary>
    /// Logs the dotnet version of an execution environment, the CLI that NugetService restores with.
    /// </summary>
    public sealed class NugetExecutionEnvironmentInfoRequestHandler : ExecutionEnvironmentInfoRequestHandler<NugetExecutionEnvironmentInfoRequest>
    {
        public NugetExecutionEnvironmentInfoRequestHandler(ICommandExecutor commandExecutor, IExtendedLogger logger)
            : base(commandExecutor, logger, "dotnet", "dotnet --version")
        {
        }
    }
}
