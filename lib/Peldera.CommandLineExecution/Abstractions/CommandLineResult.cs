/*
 * Holds a finished program's exit code, standard output and standard error, set once by the
 * constructor and read-only after.
 */
namespace Peldera.CommandLineExecution.Abstractions;

public sealed class CommandLineResult
{
    public int ExitCode { get; }
    public string Output { get; }
    public string Error { get; }

    public CommandLineResult(int exitCode, string output, string error)
    {
        ExitCode = exitCode;
        Output = output;
        Error = error;
    }
}
