/*
 * Carries a finished process's standard output, standard error and exit code, and its setters let
 * a caller replace the output after the run.
 */
namespace Peldera.SourceResolver.CommandExecution;

public sealed class CommandResult
{
    public CommandResult()
    {
    }

    public CommandResult(string output, string error, int exitCode)
    {
        Output = output;
        Error = error;
        ExitCode = exitCode;
    }

    public string Output { get; set; } = string.Empty;

    public string Error { get; set; } = string.Empty;

    public int ExitCode { get; set; }
}
