using System.Diagnostics;
using System.Runtime.CompilerServices;
using Autofac;
using ImageResolverCli;

namespace ImageResolver.Tests;

/// <summary>
/// Paths of the repository's test data and stand-ins, the container as the CLI builds it, and the CLI
/// run as a process.
/// </summary>
internal static class TestEnvironment
{
    /// <summary>
    /// Because the path comes from CallerFilePath, the tests find their data only while the source
    /// tree is where it was at build time.
    /// </summary>
    public static readonly string RepositoryRoot = FindRepositoryRoot();
    public static readonly string TestData = Path.Combine(RepositoryRoot, "tests", "ImageResolver.Tests", "TestData");
    public static readonly string Images = Path.Combine(TestData, "images");
    public static readonly string DockerStandIn = Path.Combine(RepositoryRoot, "stubs", "docker");

    public static IContainer BuildContainer() => ContainerInitializer.BuildContainer(LoggerInitializer.InitLogger());

    public static string NewTempFolder()
    {
        // A new GUID on each call keeps each test's folder apart from the others.
        var folder = Path.Combine(Path.GetTempPath(), "image-resolver-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static void CopyFolder(string source, string target)
    {
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            // Keeps each file's path relative to the source and creates any missing subfolders
            // first; File.Copy throws if the target file already exists.
            var destination = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination);
        }
    }

    /// <summary>
    /// Runs ImageResolverCli with the arguments; returns its exit code and everything it printed.
    /// </summary>
    public static (int ExitCode, string Output) RunCli(IDictionary<string, string> environment, params string[] args)
    {
        // The CLI executable is expected beside the test assembly.
        var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ImageResolverCli"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }

        foreach (var (name, value) in environment)
        {
            // Entries replace inherited variables of the same name; every other variable is
            // inherited from the test process.
            startInfo.Environment[name] = value;
        }

        using var process = Process.Start(startInfo)!;
        // Both streams are read at once so the child cannot stall on a full pipe while the other
        // is being waited on; stderr text is appended after stdout, not interleaved.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        process.WaitForExit();
        return (process.ExitCode, output.Result + error.Result);
    }

    /// <summary>
    /// Two folders above this source file, as the compiler saw it.
    /// </summary>
    private static string FindRepositoryRoot([CallerFilePath] string sourceFile = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(sourceFile)!, "..", ".."));
}

/// <summary>
/// The registry replacement of stubs/registry, serving the test images on a free port of 127.0.0.1.
/// </summary>
internal sealed class RegistryReplacement : IDisposable
{
    private readonly Process _process;

    public string Url { get; }

    public RegistryReplacement(string imagesRoot)
    {
        var startInfo = new ProcessStartInfo("python3")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        startInfo.ArgumentList.Add(Path.Combine(TestEnvironment.RepositoryRoot, "stubs", "registry", "registry.py"));
        startInfo.ArgumentList.Add("--root");
        startInfo.ArgumentList.Add(imagesRoot);
        _process = Process.Start(startInfo)!;
        // A no-op handler keeps stderr drained so the Python process cannot block on writing to
        // it.
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginErrorReadLine();
        var line = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("the registry replacement did not start");
        Url = line.Substring(line.IndexOf("http", StringComparison.Ordinal));
    }

    public void Dispose()
    {
        // Waits after the kill so the process has exited before the test moves on.
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
    }
}
