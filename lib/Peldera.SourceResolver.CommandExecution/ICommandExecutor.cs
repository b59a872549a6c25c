namespace Peldera.SourceResolver.CommandExecution;

/// <summary>
/// Runs package-manager and system commands for the resolvers.
/// </summary>
public interface ICommandExecutor
{
    Task<CommandResult> ExecuteCommand(CommandRequest commandRequest);

    /// <summary>
    /// True when the command exits with code 0.
    /// </summary>
    Task<bool> IsCommandSuccessfullyExecuted(CommandRequest commandRequest);

    /// <summary>
    /// Runs the command with its standard output sent to a temporary file and returns the file's
    /// content as the output, for commands whose output is too large for a pipe.
    /// </summary>
    Task<CommandResult> ExecuteCommandAndReadOutputFile(CommandRequest commandRequest);
}
