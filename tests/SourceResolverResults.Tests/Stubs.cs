/*
 * Runs a Python script from stubs/ as a child process for the length of a test and exposes the
 * address it announces. The constructor blocks until the script's first output line, which must be
 * 'listening on ' followed by the URL. Dispose kills and reaps the process.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace SourceResolverResults.Tests;

/// <summary>
/// Starts one of the Python replacements in stubs/ on a free port of 127.0.0.1 and reads the
/// address it prints.
/// </summary>
public sealed class StubServer : IDisposable
{
    public static readonly string RepositoryRoot = FindRepositoryRoot();

    private readonly Process _process;

    public StubServer(string script, params string[] arguments)
    {
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true, UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(RepositoryRoot, "stubs", script));
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        _process = Process.Start(start)!;
        var listening = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException($"{script} did not start");
        Url = listening["listening on ".Length..].TrimEnd('/');
    }

    public string Url { get; }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
    }

    /// <summary>
    /// The root is two folders up from this source file's compile-time path.
    /// </summary>
    private static string FindRepositoryRoot([CallerFilePath] string sourceFile = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(sourceFile)!, "..", ".."));
}
