using System.Diagnostics;

namespace Peldera.SourceResolver.CommandExecution;

/// <summary>
/// Starts a process and collects its exit code, output and error.
/// </summary>
public interface IProcessManager
{
    Task<CommandResult> Run(ProcessStartInfo startInfo, CancellationToken cancellationToken);
}
