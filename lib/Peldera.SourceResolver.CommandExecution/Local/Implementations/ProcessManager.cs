using System.Diagnostics;

namespace Peldera.SourceResolver.CommandExecution.Local.Implementations;

/// <summary>
/// Runs a process to its end, reading its output and error as it runs; cancellation kills the
/// process tree and throws.
/// </summary>
public sealed class ProcessManager : IProcessManager
{
    public async Task<CommandResult> Run(ProcessStartInfo startInfo, CancellationToken cancellationToken)
    {
        startInfo.UseShellExecute = false;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;

        using var process = new Process { StartInfo = startInfo };
        process.Start();
        var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var error = process.StandardError.ReadToEndAsync(cancellationToken);
        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            throw;
        }

        return new CommandResult(await output, await error, process.ExitCode);
    }
}
