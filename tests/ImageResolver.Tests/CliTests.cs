using System.Runtime.InteropServices;
using Xunit;

namespace ImageResolver.Tests;

/// <summary>
/// Program.cs as a process: its exit codes and the images-scan branch without docker.
/// </summary>
public class CliTests : IDisposable
{
    private readonly string _folder = TestEnvironment.NewTempFolder();

    public void Dispose() => Directory.Delete(_folder, true);

    [Theory]
    // A required option missing: the message is printed and the exit code is 5.
    [InlineData(5, "\"BasePath\" is not configured", "docker-files-scan", "--docker-file-paths=Dockerfile", "--output-file-path={0}/out.json")]
    [InlineData(5, "\"CacheDir\" is not configured", "images-scan", "--images=debian:12", "--output-file-path={0}/out.json")]
    // A failure while the job runs (here: the output folder does not exist) gives 4.
    [InlineData(4, "An unexpected error occured", "docker-files-scan", "--base-path={0}", "--docker-file-paths=Dockerfile", "--output-file-path={0}/missing/out.json")]
    public void ExitCodes(int exitCode, string message, params string[] args)
    {
        var (actualExitCode, output) = TestEnvironment.RunCli(CliEnvironment(_folder),
            args.Select(arg => string.Format(arg, _folder)).ToArray());

        Assert.Equal(exitCode, actualExitCode);
        Assert.Contains(message, output);
    }

    [Fact]
    public void ImagesScanWithoutDockerLogsTheErrorAndWritesNothing()
    {
        var outputFile = Path.Combine(_folder, "out.json");

        var (exitCode, output) = TestEnvironment.RunCli(CliEnvironment(_folder),
            "images-scan", "--images=debian:12", $"--cache-dir={_folder}/cache", $"--output-file-path={outputFile}");

        Assert.Equal(0, exitCode);
        Assert.Contains("Docker is not installed on machine", output);
        Assert.False(File.Exists(outputFile));
    }

    /// <summary>
    /// A PATH of an empty folder, so that no docker is found; DOTNET_ROOT lets the CLI find the runtime.
    /// </summary>
    private static Dictionary<string, string> CliEnvironment(string folder) => new()
    {
        ["PATH"] = folder,
        ["DOTNET_ROOT"] = Path.GetFullPath(Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "..", "..", "..")),
    };
}
