using System.ComponentModel;
using System.Diagnostics;
using Peldera.CommandLineExecution.Abstractions;

namespace Peldera.CommandLineExecution.Implementations;

/// <summary>
/// Starts the program as a local process, reading its standard output and error to the end.
/// </summary>
public class LocalCommandLineService : ICommandLineService
{
    /// <summary>
    /// The exit code given when the program cannot be started, as a shell gives for a missing
    /// command.
    /// </summary>
    public const int NotStartedExitCode = 127;

    public CommandLineResult Execute(string workingDirectory, string fileName, string arguments)
    {
        var startInfo = new ProcessStartInfo(fileName, arguments)
        {
            WorkingDirectory = string.IsNullOrEmpty(workingDirectory) ? Environment.CurrentDirectory : workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        try
        {
            using var process = Process.Start(startInfo)!;
            // Both streams are read at once so that neither pipe fills up and blocks the program.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            process.WaitForExit();
            return new CommandLineResult(process.ExitCode, output.Result, error.Result);
        }
        catch (Exception e) when (e is Win32Exception or DirectoryNotFoundException or InvalidOperationException)
        {
            return new CommandLineResult(NotStartedExitCode, string.Empty, e.Message);
        }
    }
}
