using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.CommandExecution;

/// <summary>
/// A shell command line, the folder it runs in (the project folder when none is given), extra
/// environment variables and the execution environment that runs it.
/// </summary>
public sealed class CommandRequest
{
    public CommandRequest(string command)
        : this(null, command)
    {
    }

    public CommandRequest(string workingDirectory, string command)
        : this(workingDirectory, command, ExecutionEnvironment.Default)
    {
    }

    public CommandRequest(string workingDirectory, string command, IDictionary<string, string> env)
        : this(workingDirectory, command, ExecutionEnvironment.Default)
    {
        Env = env;
    }

    public CommandRequest(string workingDirectory, string command, ExecutionEnvironment executionEnvironment)
    {
        WorkingDirectory = workingDirectory;
        Command = command;
        ExecutionEnvironment = executionEnvironment;
    }

    public string WorkingDirectory { get; }

    public string Command { get; }

    public IDictionary<string, string> Env { get; }

    public ExecutionEnvironment ExecutionEnvironment { get; }

    /// <summary>
    /// Runs the command as the service's own account instead of the scan's user.
    /// </summary>
    public bool Root { get; set; }
}
