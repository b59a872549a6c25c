namespace Peldera.CommandLineExecution.Abstractions;

/// <summary>
/// Runs a program on this machine and hands back its exit code and output.
/// </summary>
public interface ICommandLineService
{
    /// <summary>
    /// Runs fileName with the arguments in workingDirectory and waits for it to end. A program that
    /// cannot be started gives a non-zero exit code and the reason in Error rather than an exception.
    /// </summary>
    CommandLineResult Execute(string workingDirectory, string fileName, string arguments);
}
